/*
 * Puts a WPF ValueSlider into a Windows Forms tool strip by hosting it in an ElementHost. Most
 * members forward straight to the hosted slider in vs, which the constructor creates once.
 * Enablement, visibility, tooltip text and width limits are written to both the host item and the
 * slider. The preferred size is widened to the slider's minimum width. Slider value changes are
 * re-raised as this item's own ValueChanged event.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
#nullable enable
namespace DentalHelperLib {
    using DentalGUIHelper;
    using System.Windows.Media;

    public class ValueSliderForWindowsFormsToolStrip : ToolStripControlHost, IValueSlider {
        /// <summary>
        /// The hosted WPF slider, set in the constructor and placed as the ElementHost's Child;
        /// every forwarding member goes through it.
        /// </summary>
        private ValueSlider vs;

        public event ValueSliderChangedEventHandler? ValueChanged;
        /// <summary>
        /// Re-raises the slider's change with this tool strip item as sender and passes the WPF
        /// event args on unchanged, so Windows Forms code can subscribe here instead of on the WPF
        /// element.
        /// </summary>
        private void vs_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e) {
            ValueChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Hosts a new ValueSlider through an ElementHost and passes its value changes on.
        /// </summary>
        public ValueSliderForWindowsFormsToolStrip() : base(new System.Windows.Forms.Integration.ElementHost()) {
            vs = new ValueSlider();
            ((System.Windows.Forms.Integration.ElementHost)Control).Child = vs;
            vs.ValueChanged += vs_ValueChanged;
        }

        public void ConfigureSlider(double minValue, double maxValue, double? currentValue, bool raiseEventChanged, double? CustomStepSize = null, int? CustomDecimals = null) => vs.ConfigureSlider(minValue, maxValue, currentValue, raiseEventChanged, CustomStepSize, CustomDecimals);
        
        
        /// <summary>
        /// Hidden serialization keeps the Forms designer from writing these forwarded values into
        /// generated code, since each value is stored on the slider rather than on this item.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double? Value { get => vs.Value; set => vs.Value = value; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double MinSlider { get => vs.MinSlider; set => vs.MinSlider = value; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double MaxSlider { get => vs.MaxSlider; set => vs.MaxSlider = value; }

        /// <summary>
        /// Reports enabled only when both the host item and the slider are enabled; setting writes
        /// the same value to both.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsEnabled { get => base.Enabled && vs.IsEnabled; set { vs.IsEnabled = value; base.Enabled = value; } }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AutoCompleteContextIsMaterialDependent { get => vs.AutoCompleteContextIsMaterialDependent; set => vs.AutoCompleteContextIsMaterialDependent = value; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string AutoCompleteContext { get => vs.AutoCompleteContext; set => vs.AutoCompleteContext = value; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double? DefaultValue { get => vs.DefaultValue; set => vs.DefaultValue = value; }

        public bool IsFocused => vs.IsFocused;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AllowMouseWheelWithoutFocus { get => vs.AllowMouseWheelWithoutFocus; set => vs.AllowMouseWheelWithoutFocus = value; }
        public bool? IsActualySliderElementFocused => vs.IsActualySliderElementFocused;
        public bool? FocusActualSliderElement() => vs.FocusActualSliderElement();

        /// <summary>
        /// Hides the host's Focus, gives focus to the WPF slider instead and returns the slider's
        /// result.
        /// </summary>
        public new bool Focus() => vs.Focus();

        /// <summary>
        /// A hidden host item reads as Collapsed whatever the slider says. Setting Hidden or
        /// Collapsed hides the item, and only Visible shows it.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Visibility Visibility { 
            get => Visible ? vs.Visibility : Visibility.Collapsed; 
            set {
                vs.Visibility = value;
                if (value == Visibility.Visible)
                    Visible = true;
                else
                    Visible = false;
            }
        }

        public bool IsSliderVisibleForMouseWheelScrolling => vs.IsSliderVisibleForMouseWheelScrolling;

        public void ValueSlider_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) => vs.ValueSlider_MouseWheel(sender, e);
        /// <summary>
        /// Feeds a raw wheel delta to the slider and passes the speed-hotkey flag through as is.
        /// </summary>
        public void DoMouseWheelEvent(int delta, bool allowCTRLSHIFTHotkeysForSpeed = true) => vs.DoMouseWheelEvent(delta, allowCTRLSHIFTHotkeysForSpeed);

        /// <summary>
        /// Widens the host's preferred width up to the slider's MinWidth, truncated to int: a base
        /// of 80 with MinWidth 120.5 gives 120. A zero width and a base that is already wider both
        /// stay as they are.
        /// </summary>
        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size constrainingSize) {
            System.Drawing.Size s=base.GetPreferredSize(constrainingSize);
            if (s.Width > 0 && vs.MinWidth > s.Width) s.Width = (int)vs.MinWidth;
            return s;
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string? Description { get => vs.Description; set => vs.Description = value; }
        /// <summary>
        /// Writes the text to the item's own tooltip and to the WPF slider's ToolTip, but reads it
        /// only from the item.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new string? ToolTipText { get => base.ToolTipText; 
            set {
                base.ToolTipText = value;    
                vs.ToolTip = value;
            } 
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string? Unit { get => vs.Unit; set => vs.Unit = value; }

        /// <summary>
        /// Sets the slider's minimum and widens the host item if it is narrower: Width 60 and
        /// MinWidth 90.7 give Width 90. NaN is passed only to the slider.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double MinWidth {
            get => vs.MinWidth; 
            set {
                vs.MinWidth = value;
                if (base.Width < value && !double.IsNaN(value))
                    base.Width = (int)value;
            }
        }
        /// <summary>
        /// Mirrors MinWidth: Width 200 and MaxWidth 150 narrow the host item to 150, while a wider
        /// cap leaves its width alone.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double MaxWidth {
            get => vs.MaxWidth; 
            set {
                vs.MaxWidth = value;
                if (base.Width > value && !double.IsNaN(value))
                    base.Width = (int)value;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Decimals { get => vs.Decimals; set => vs.Decimals=value; }
        /// <summary>
        /// This and the next four members return NaN or false when no slider is held, and in that
        /// case they ignore writes instead of throwing.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double AbsoluteMin { 
            get {
                if (vs == null) return double.NaN;
                return vs.AbsoluteMin;
            } 
            set {
                if (vs != null) vs.AbsoluteMin = value;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double AbsoluteMax {
            get {
                if (vs == null) return double.NaN;
                return vs.AbsoluteMax;
            }
            set {
                if (vs != null) vs.AbsoluteMax = value;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool MinMaxChangeableByUser {
            get {
                if (vs == null) return false;
                return vs.MinMaxChangeableByUser;
            }
            set {
                if (vs != null) vs.MinMaxChangeableByUser = value;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double SmallChange {
            get {
                if (vs == null) return double.NaN;
                return vs.SmallChange;
            }
            set {
                if (vs != null) vs.SmallChange = value;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double LargeChange {
            get {
                if (vs == null) return double.NaN;
                return vs.LargeChange;
            }
            set {
                if (vs != null) vs.LargeChange = value;
            }
        }

        public ValueSlider? ValueSlider => vs;
        /// <summary>
        /// Applies a saved slider state; a null state or a missing slider makes the call do
        /// nothing.
        /// </summary>
        public void CommitState(ValueSliderState state) {
            if (vs != null && state!=null)
                vs.CommitState(state);
        }
    }

}
#nullable disable
