/*
 * Holds the settings for hosting a user control in a tool window: the control, its name, and flags
 * for transparency, title bar, resizing, initial hiding, the meatball menu and more content. It
 * also carries click callbacks and an optional style. The constructors form a chain, each adding
 * one argument to the previous one. Title resolves a caption from these values in a fixed order of
 * fallbacks.
 */
using DentalConfig;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib
{
    public class DentalToolWindowParameters
    {
        /// <summary>
        /// Public field that is also exposed through the read-only Control property; the
        /// constructors set it.
        /// </summary>
        public UserControl _control;
        public UserControl Control { get { return _control; } }
        public string WindowName;
        /// <summary>
        /// Both default to true unless a longer constructor overrides them.
        /// </summary>
        public bool AllowsTransparency = true;
        public bool ShowTitleBar = true;
        public bool InitiallyHideWindow { get; set; }
        public bool IsResizable;
        public bool ShowMeatBallMenu;

        public bool ShowMoreContent;
        public Action<Object> ClickMeatballMenu;
        public Action<Object> ClickShowMoreButton;
        public Style StyleOverrideOrNull;

        /// <summary>
        /// walks thru the name resolver for an opurtunity to return the tool window's title
        /// </summary>
        public string Title
        {
            get
            {
                // The order is: an explicit window name, then a non-blank title from
                // IProcessorControl, then from IProcessorControlHost, then a translation entry.
                if (!string.IsNullOrWhiteSpace(WindowName))
                    return WindowName;
                if (Control == null)
                    return null;
                var processor = Control as IProcessorControl;
                if (processor != null && !string.IsNullOrWhiteSpace(processor.Title))
                    return processor.Title;
                var host = Control as IProcessorControlHost;
                if (host != null && !string.IsNullOrWhiteSpace(host.Title))
                    return host.Title;
                // The key is the full type name plus ".Title", for example
                // "DentalHelperLib.DentalRenderEffectControl.Title".
                return DentalConfig.ConfigBase.Translation[Control.GetType() + ".Title"];
            }
        }

        public DentalToolWindowParameters(UserControl ctrl)
        {
            // A null control only throws when a debugger is attached; otherwise it is accepted,
            // and Title returns null unless WindowName is set.
            if (ctrl == null && Debugger.IsAttached)
                throw new Exception("Specifying a control is obligatory.");
            _control = ctrl;
        }
        public DentalToolWindowParameters(UserControl ctrl, string name):this(ctrl)
        {
            this.WindowName = name;
        }
        public DentalToolWindowParameters(UserControl ctrl, string name, bool isResizable) : this(ctrl, name)
        {
            IsResizable = isResizable;
        }

        public DentalToolWindowParameters(UserControl ctrl, string name, bool isResizable, bool allowsTransparency) : this(ctrl, name, isResizable)
        {
            this.AllowsTransparency = allowsTransparency;
        }

        public DentalToolWindowParameters(UserControl ctrl, string name, bool isResizable, bool allowsTransparency, Style styleOverrideOrNull) : this(ctrl, name, isResizable, allowsTransparency)
        {
            this.StyleOverrideOrNull = styleOverrideOrNull;
        }

        public DentalToolWindowParameters(UserControl ctrl, string name, bool isResizable, bool allowsTransparency, Style styleOverrideOrNull, bool showTitleBar) : this(ctrl, name, isResizable, allowsTransparency, styleOverrideOrNull)
        {
            this.ShowTitleBar = showTitleBar;
        }

        public DentalToolWindowParameters(UserControl ctrl, string name, bool isResizable, bool allowsTransparency, Style styleOverrideOrNull, bool showTitleBar, bool initiallyHideWindow) : this(ctrl, name, isResizable, allowsTransparency, styleOverrideOrNull, showTitleBar)
        {
            this.InitiallyHideWindow = initiallyHideWindow;
        }

    }
}
