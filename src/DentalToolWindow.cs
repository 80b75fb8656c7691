/*
 * Wraps a hosted control in a tool window that can pick up a per-keyword window border definition,
 * follows a Scene through a weak reference, and connects template parts to the hosted control. The
 * constructor resolves the border file and subscribes the window events. OnApplyTemplate then
 * wires the online help button, the header tooltip and the hotkeys toggle to whichever interfaces
 * the hosted control implements. Key and mouse previews steer focus to the Scene and forward
 * clicks to a shared command, and a mouse wheel forwarder is kept in step with the Scene while it
 * does not use D3D interop. Dispose releases the key binding, the border manager, the forwarder
 * and the hotkeys button handlers.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using DentalGUIHelper;
using DentalData;
using EnumerableExtensions;

namespace DentalHelperLib
{
    [TemplatePart(Name = "PART_OnlineHelp", Type = typeof(OnlineHelpButton))]
    public class DentalToolWindow : DentalToolWindowBase
    {
        const string PART_OnlineHelp = "PART_OnlineHelp";

        OnlineHelpButton _onlineHelpButton;

        /// <summary>
        /// Created only when a matching window border file exists; disposed and cleared in Dispose.
        /// </summary>
        RoundWindow m_RoundWindowManager = null;

        public bool ClosingCurrentProjectNow = false;
          /// <summary>
          /// Forwards mouse wheel input from this window to the Scene; replaced by the Scene setter
          /// and by SourceInitialized, and disposed in Dispose.
          /// </summary>
          public SceneWindowMouseWheelForwarder _SceneWindowMouseWheelForwarder = null;

        /// <summary>
        /// Raised from the Closed handler with this window and its hosted control.
        /// </summary>
        [NonSerialized]
        public OnDentalToolWindowClosedDoneEventHandler OnDentalToolWindowClosedDone;

        static DentalToolWindow()
        {
            // The type-keyed default style is adopted only when the application resources already
            // hold a Style for this type; otherwise the style lookup of the base class stays in
            // effect.
            if (Application.Current.TryFindResource(typeof(DentalToolWindow)) is Style)
            {
                FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                    typeof(DentalToolWindow),
                    new FrameworkPropertyMetadata(typeof(DentalToolWindow)));
            }
        }

        public DentalToolWindow(Window owner, Scene scene, FrameworkElement ctrlToHold, string title, string keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start, bool showTitleBar = true)
            : base(owner, ctrlToHold, title, keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start)
        {
            // Assigning Scene here can already create a mouse wheel forwarder before the window
            // has a handle; SourceInitialized replaces it later.
            Scene = scene;

            string roundedDefPath = null;

            this.ShowTitleBar = showTitleBar;

            if (keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start != null)
            {
                // A trailing "!" is stripped, so "Panel!" and "Panel" both resolve to
                // AppDir\config\windowborder.Panel.xaml.
                if
                    (
                        keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start.EndsWith("!")
                    )
                {
                    keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start =
                        keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start.Substring
                        (
                            0,
                            keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start.Length - 1
                        );
                }
                roundedDefPath = DentalData.Config.ApplicationSettings.AppDir + @"\config\windowborder." + keywordWindowPositionFile_if_ends_with_exclamation_mark_the_file_is_reacreated_on_program_start + ".xaml";
            }

            // Without a keyword, or when the border file does not exist, no RoundWindow is
            // created.
            if (roundedDefPath != null)
            {
                if (System.IO.File.Exists(roundedDefPath))
                {
                    m_RoundWindowManager = new RoundWindow(this);
                    m_RoundWindowManager.RoundWindowFileName = roundedDefPath;
                    try
                    {
                        // Owner is cleared and set again after the RoundWindow is attached; any
                        // exception from either assignment is discarded so construction continues.
                        Owner = null;
                        Owner = owner;
                    }
                    catch
                    {
                    }
                }
            }

            // Closed raises OnDentalToolWindowClosedDone, Closing writes a session log entry, and
            // SourceInitialized rebuilds the wheel forwarder.
            Closed += DentalToolWindow_Closed;
            Closing += DentalToolWindow_Closing;
            SourceInitialized += DentalToolWindow_SourceInitialized;
            PreviewKeyDown += DentalToolWindow_PreviewKeyDown;
            PreviewMouseDown += DentalToolWindow_PreviewMouseDown;

            // add key binding for hotkeys-command to the window
            CreateKeyPressedCommandAndInitializeKeyBindings(this);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The help keyword defaults to the hosted control's full type name plus ".OnlineHelp",
            // e.g. a control of type Ns.ImplantView gives "Ns.ImplantView.OnlineHelp".
            _onlineHelpButton = Template.FindName(PART_OnlineHelp, this) as OnlineHelpButton;
            if (Control != null &&
                _onlineHelpButton != null)
            {
                _onlineHelpButton.Keyword = Control.GetType().ToString() + ".OnlineHelp";
            }

            // A UserControlWithOnlineHelp replaces that default with its own keyword, and a
            // UserControlWithChangeableOnlineHelp also receives a reference to the button.
            UserControlWithOnlineHelp uc = Control as UserControlWithOnlineHelp;
            if (uc != null)
            {
                // files that represent our user controls that have an own page of documentation in our online wiki
                if (OnlineHelpButton != null)
                    OnlineHelpButton.Keyword = uc.OnlineHelpKeyword;

                if (uc is UserControlWithChangeableOnlineHelp)
                {
                    (uc as UserControlWithChangeableOnlineHelp).OnlineHelpButton = OnlineHelpButton;
                }
            }

            FrameworkElement HeaderToolTipElement =
                Template.FindName("PART_HeaderToolTip", this) as FrameworkElement;
            IHeaderToolTip hd = Control as IHeaderToolTip;
            // The tooltip wiring happens only when the hosted control implements IHeaderToolTip
            // and its HeaderToolTip is currently a FrameworkElement. The bindings then follow
            // later changes to HeaderToolTip and HeaderToolTipEnabled on that source.
            if (hd != null && hd.HeaderToolTip is FrameworkElement)
            {
                Binding bindingHeaderToolTipEnabled = new Binding("HeaderToolTipEnabled");
                bindingHeaderToolTipEnabled.Source = hd;
                bindingHeaderToolTipEnabled.Converter = new BooleanToVisibilityConverter();

                Binding bindingHeaderToolTip = new Binding("HeaderToolTip");
                bindingHeaderToolTip.Source = hd;

                if (HeaderToolTipElement != null)
                {
                    HeaderToolTipElement.SetBinding(FrameworkElement.ToolTipProperty, bindingHeaderToolTip);
                    HeaderToolTipElement.SetBinding
                    (
                        FrameworkElement.VisibilityProperty,
                        bindingHeaderToolTipEnabled
                    );
                }

                // The help button's tooltip stacks the header tooltip content above the default
                // help tooltip template from the application resources. The header part is hidden
                // together with the header element when HeaderToolTipEnabled is false.
                if (_onlineHelpButton != null)
                {
                    ContentControl headerToolTipContent = new ContentControl();
                    headerToolTipContent.Margin = new Thickness(0, 0, 0, 4);
                    headerToolTipContent.SetBinding(ContentControl.ContentProperty, bindingHeaderToolTip);
                    headerToolTipContent.SetBinding
                    (
                        FrameworkElement.VisibilityProperty,
                        bindingHeaderToolTipEnabled
                    );

                    Control defaultToolTip = new Control();
                    defaultToolTip.Template =
                        Application.Current.TryFindResource("OnlineHelpDefaultToolTip") as ControlTemplate;

                    StackPanel sp = new StackPanel();
                    sp.Children.Add(headerToolTipContent);
                    sp.Children.Add(defaultToolTip);

                    _onlineHelpButton.ToolTip = sp;
                }
            }

            var hotKeyButton = Template.FindName("PART_HotKeysButton", this) as ToggleButton;
            if (hotKeyButton != null)
            {
                IHotKeysButtonHost hotKeysHostElement = Control as IHotKeysButtonHost;
                // The hotkeys toggle is connected only when the hosted control is an
                // IHotKeysButtonHost with at least one hot key; otherwise the template button
                // stays unbound and _hotKeysButton is not set here.
                if (hotKeysHostElement != null && !hotKeysHostElement.HotKeys.IsNullOrEmpty())
                {
                    _hotKeysButton = hotKeyButton;

                    Binding bindingHotkeysVisibility = new Binding()
                    {
                        Path = new PropertyPath("HotKeysButtonEnabled"),
                        Converter = new BooleanToVisibilityConverter(),
                        Source = hotKeysHostElement
                    };
                    hotKeyButton.SetBinding(VisibilityProperty, bindingHotkeysVisibility);
                    // Removing each handler before adding it keeps a repeated template application
                    // from subscribing the same handler twice.
                    hotKeyButton.IsVisibleChanged -= HotKeysButton_IsVisibleChanged;
                    hotKeyButton.IsVisibleChanged += HotKeysButton_IsVisibleChanged;
                    hotKeyButton.Checked -= HotKeysButton_Checked;
                    hotKeyButton.Checked += HotKeysButton_Checked;
                    hotKeyButton.Unchecked -= HotKeysButton_Unchecked;
                    hotKeyButton.Unchecked += HotKeysButton_Unchecked;

                    // Ctrl+K runs the toggle command for the hotkeys button, in addition to the
                    // Alt+H check in the key preview.
                    hotKeysKeyBinding = new KeyBinding
                    (
                        new RelayCommand(ToggleHotkeysCommandBindingKeyPressedCommand_Executed),
                        Key.K,
                        ModifierKeys.Control
                    );
                    InputBindings.Add(hotKeysKeyBinding);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Owned objects are released only when disposing is true; the base Dispose runs in
            // both cases.
            if (disposing)
            {
                if (hotKeysKeyBinding != null)
                {
                    InputBindings.Remove(hotKeysKeyBinding);
                    hotKeysKeyBinding = null;
                }

                if (m_RoundWindowManager != null)
                {
                    m_RoundWindowManager.Dispose();
                    m_RoundWindowManager = null;
                }

                if (_SceneWindowMouseWheelForwarder != null)
                {
                    _SceneWindowMouseWheelForwarder.Dispose();
                    _SceneWindowMouseWheelForwarder = null;
                }

                // The button is found by name in the template again, and its Checked and Unchecked
                // handlers are detached.
                var hotKeyButton = Template.FindName("PART_HotKeysButton", this) as ToggleButton;
                if (hotKeyButton != null)
                {
                    hotKeyButton.Checked -= HotKeysButton_Checked;
                    hotKeyButton.Unchecked -= HotKeysButton_Unchecked;
                }
            }

            base.Dispose(disposing);
        }

        private void DentalToolWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When the flag is set and the helper returns true, the handler returns before
            // anything is logged.
            if (OnClosing_Check_CancelCloseOrReEmitClosingEventWhenDoWPFRedrawEventsActive)
            {
                if (CancelCloseOrReEmitClosingEventWhenDoWPFRedrawEventsActive(e, true, false))
                {
                    return;
                }
            }

            try
            {
                // Logs, e.g., "DentalToolWindowClosing(Title=Report, Cancel=False,
                // Keyword=Panel)". A null e shows Cancel as "?", and any logging exception is
                // swallowed so closing proceeds.
                DentalConfig.ErrorReporting.AddSessionEvent
                (
                    "DentalToolWindowClosing(Title=" + Title
                    + ", Cancel=" + (e == null ? "?" : e.Cancel.ToString())
                    + ", Keyword=" + KeywordWindowPosition + ")"
                );
            }
            catch
            {
            }
        }

        #region Preview
        void DentalToolWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Every mouse press in the window is passed as its original source to a shared command
            // before the target handles it.
            CommonCommands.WindowPreviewMouseDown.Execute(e.OriginalSource);
        }

        void DentalToolWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e != null)
            {
                // Arrow and page keys pull focus into the Scene only when the Scene exists, is
                // unfocused and has keyboard view movement enabled.
                if ((e.Key == Key.Left) || (e.Key == Key.Right) || (e.Key == Key.Up) || (e.Key == Key.Down) || (e.Key == Key.PageUp) || (e.Key == Key.PageDown))
                {
                    if (Scene != null && !Scene.Focused && Scene.KeyboardViewMove != ViewMoveType.None)
                    {
                        IInputElement element = Keyboard.FocusedElement;
                        try
                        {
                            // Focus stays where it is when the focused element is a slider, text,
                            // list or items control, so those controls keep their navigation keys;
                            // when no element has focus, focus moves to the Scene.
                            if (element == null ||
                                !
                                    (
                                        element is IValueSlider ||
                                        element is Slider ||
                                        element is TextBlock ||
                                        element is TextBox ||
                                        element is ListView ||
                                        element is ListViewItem ||
                                        element is ItemsControl
                                    ))
                                Scene.Focus();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // hotkeys event control
            if (e != null && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && e.Key == Key.H)
            {
                ToggleHotKeysButton();
            }
        }

        #endregion

        #region Misc MouseWheel Fowarding

        void DentalToolWindow_SourceInitialized(object sender, EventArgs e)
        {
            // With D3D interop the Scene gets no forwarder from this window. Otherwise any
            // forwarder created earlier, e.g. by the Scene setter in the constructor, is disposed
            // and replaced now that the window has a handle.
            if (Scene != null && !Scene.IsUsingD3DInterop)
            {
                if (_SceneWindowMouseWheelForwarder != null)
                    _SceneWindowMouseWheelForwarder.Dispose();
                _SceneWindowMouseWheelForwarder = new SceneWindowMouseWheelForwarder(this, Scene);
            }
        }

        #endregion

        void DentalToolWindow_Closed(object sender, EventArgs e)
        {
            // Subscribers receive the hosted control along with the window; when nobody has
            // subscribed, nothing is raised.
            OnDentalToolWindowClosedDone?.Invoke(this, Control);
        }

        #region Public Modifiers

        /// <summary>
        /// Held weakly so this window does not keep the Scene alive; the getter returns null once
        /// the Scene has been collected or was never set.
        /// </summary>
        System.WeakReference m_SceneRef;
        public virtual Scene Scene
        {
            get
            {
                if (m_SceneRef != null)
                    return m_SceneRef.Target as Scene;
                return null;
            }
            set
            {
                Scene oldValue = m_SceneRef == null ? null : m_SceneRef.Target as Scene;
                // Assigning the same Scene again does nothing and keeps the current forwarder.
                if (oldValue == value)
                    return;

                // The previous forwarder is disposed before any new one is made. A new one is
                // created only for a non-null Scene that does not use D3D interop.
                if (_SceneWindowMouseWheelForwarder != null)
                    _SceneWindowMouseWheelForwarder.Dispose();

                m_SceneRef = new WeakReference(value);
                if (value != null)
                {
                    if (!value.IsUsingD3DInterop)
                    {
                        _SceneWindowMouseWheelForwarder = new SceneWindowMouseWheelForwarder(this, value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null until OnApplyTemplate has found PART_OnlineHelp in the template.
        /// </summary>
        public OnlineHelpButton OnlineHelpButton
        {
            get
            {
                if (_onlineHelpButton != null)
                {
                    return _onlineHelpButton;
                }

                return null;
            }
        }

        #endregion
    }
}
