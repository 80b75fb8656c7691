using DentalGUIHelper;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
#nullable enable
using WinForms = System.Windows.Forms;

namespace DentalHelperLib
{
    /// <summary>
    /// Der Slider Control Host für WinForms und WPF
    /// Hier wird ein WPF Control ValueSlider angezeigt, welches hier ein einem ToolStripItem
    /// </summary>
    public class ValueSliderForWindowsFormsToolStrip : WinForms.ToolStripControlHost, IValueSlider
    {
        /// <summary>
        /// Every member of this host forwards to this inner WPF slider. Only the getters and
        /// setters below with an explicit null check tolerate it being null.
        /// </summary>
        ValueSlider vs;

        /// <summary>
        /// Wird ausgelöst, wenn sich der Wert des Sliders ändert
        /// </summary>
        public event ValueSliderChangedEventHandler? ValueChanged;
        /// <summary>
        /// This handler bridges the slider's routed property change into this class's own event.
        /// </summary>
        private void vs_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            // The event is re-raised with this host as sender, so subscribers see the toolstrip
            // item and not the inner WPF control.
            ValueChanged?.Invoke(this, e);
        }
        #region ValueSlider Verhalten
        // Ändert die Einstellungen des Sliders.
        /// <summary>
        /// Allgemeine Methode zur Konfiguration alle Eigenschaften des ValueSliders.
        /// </summary>
        /// <param name="minValue">Minimaler Wert</param>
        /// <param name="maxValue">Maximaler Wert</param>
        /// <param name="currentValue">Aktueller Wert</param>
        /// <param name="raiseEventChanged">Änderungsevent auslösen?</param>
        public void ConfigureSlider(double minValue, double maxValue, double? currentValue, bool raiseEventChanged, double? CustomStepSize = default, int? CustomDecimals = default)
        {
            // The optional step size and decimals are passed through unchanged, so their defaults
            // are whatever the inner slider applies for null.
            vs.ConfigureSlider(minValue, maxValue, currentValue, raiseEventChanged, CustomStepSize, CustomDecimals);
        }
        /// <summary>
        /// Der aktuelle Wert
        /// </summary>
        /// <value>Der aktuelle Wert. Der Standardwert ist Null, also keine Eingabe.</value>
        public double? Value { get => vs.Value; set => vs.Value = value; }
        /// <summary>
        /// Der minimaler Wert
        /// </summary>
        /// <value>Der minimale Wert</value>
        public double MinSlider { get => vs.MinSlider; set => vs.MinSlider = value; }
        /// <summary>
        /// Der maximale Wert
        /// </summary>
        /// <value>Der maximale Wert</value>
        public double MaxSlider { get => vs.MaxSlider; set => vs.MaxSlider = value; }
        /// <summary>
        /// Aktivieren-Eigenschaft
        /// </summary>
        /// <value>Aktiviert-Eigenschaft</value>
        public new bool IsEnabled
        {
            // The item counts as enabled only if both the WinForms host and the inner slider are
            // enabled. A mismatch caused elsewhere reads as disabled.
            get => Enabled && vs.IsEnabled;
            set
            {
                // Both sides are set so the host and the WPF slider stay in sync. Setting only one
                // would make the getter report false.
                vs.IsEnabled = value;
                Enabled = value;
            }
        }
        /// <summary>
        /// Muss im Onlinehilfe Bildauswahldialog aktiviert werden (ist also wichtig die AutoComplete-Eigenschaft im Designer zu setzen, wenn die Kontext-Materialabhängig sein muss).
        /// </summary>
        public bool AutoCompleteContextIsMaterialDependent
        {
            get => vs.AutoCompleteContextIsMaterialDependent; set => vs.AutoCompleteContextIsMaterialDependent = value;
        }
        /// <summary>
        /// Der Kontext in welchem die Anzeige von anderen Kontexten unterschieden werden soll (metallausfuehrung, zahnoberflaeche, implantatausfuehrung, aufbauausfuehrung, materialauswahl, gerüstart, arbeit1, arbeit2, arbeit3, arbeit4, arbeit5, abutment)
        /// </summary>
        public string AutoCompleteContext
        {
            get => vs.AutoCompleteContext; set => vs.AutoCompleteContext = value;
        }
        /// <summary>
        /// Wert, mit dem der Slider initialisiert wird
        /// </summary>
        public double? DefaultValue
        {
            get => vs.DefaultValue;
            set => vs.DefaultValue = value;
        }
        /// <summary>
        /// Der Slider im Allgemeinen markiert?
        /// </summary>
        /// <value>Der Slider im Allgemeinen markiert?</value>
        public new bool IsFocused { get => vs.IsFocused; }
        /// <summary>
        /// Mit gesetzter Eigenschaft ist das Scrollen mit dem Mausrad auch möglich, wenn HintMode = true ('Hinweistext') ist
        /// (merke CheckBoxMode = true ('Checkbox') ist, ist es das Standardverhalten)
        /// </summary>
        public bool AllowMouseWheelWithoutFocus
        {
            get => vs.AllowMouseWheelWithoutFocus; set => vs.AllowMouseWheelWithoutFocus = value;
        }
        /// <summary>
        /// Der eingebettete Slider nach der Update-Runde markiert?
        /// </summary>
        /// <value>Der eingebettete Slider nach der Update-Runde markiert?</value>
        public new bool? IsActualySliderElementFocused { get => vs.IsActualySliderElementFocused; }
        /// <summary>
        /// Der eingebettete Slider soll markiert werden
        /// </summary>
        /// <returns>True falls es geklappt hat. Null falls das Control nicht mehr existiert.</returns>
        public bool? FocusActualSliderElement()
        {
            // This is forwarded unchanged. Per the slider's contract, null means the control no
            // longer exists, which is different from false.
            return vs.FocusActualSliderElement();
        }
        /// <summary>
        /// Den Slider im Allgemeinen markieren
        /// </summary>
        public new bool Focus()
        {
            return vs.Focus();
        }
        /// <summary>
        /// Steuert, wie und ob dieses WPF-Element angezeigt wird
        /// </summary>
        public new Visibility Visibility
        {
            // A hidden host always reports Collapsed, whatever the inner slider's own visibility
            // says.
            get => Visible ? vs.Visibility : Visibility.Collapsed;
            set
            {
                vs.Visibility = value;
                // Both Hidden and Collapsed hide the host item. The distinction between them
                // survives only on the inner slider.
                base.Visible = value == Visibility.Visible;
            }
        }

        // ___WPF___ Some code for modifying the value by using the mouse wheel like in SlidersPlus (https://slidersplus.codeplex.com/)
        /// <summary>
        /// Sichtbarkeits-Aspekt hinsichtlich das Scrollens mit dem Mausrad
        /// </summary>
        public bool IsSliderVisibleForMouseWheelScrolling
        {
            get => vs.IsSliderVisibleForMouseWheelScrolling;
        }
        /// <summary>
        /// Unterstütz das Scrollen mit dem Mausrad
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Eventargs</param>
        public void ValueSlider_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) => vs.ValueSlider_MouseWheel(sender, e);
        /// <summary>
        /// Aktiviert den Code der bei einem Mausrad Event greift
        /// </summary>
        /// <param name="delta">delta oder ein negatieves delta</param>
        /// <param name="allowCTRLSHIFTHotkeysForSpeed">der default-Wert ist true. Setze für allowCTRLSHIFTHotkeysForSpeed false, so das nicht mit den Tasten STRG und SHIFT das scrollen beschleunigt oder verlangsamt wird. Auch ist dann der SendKeysToParent-Mechanismus deaktiviert</param>
        public void DoMouseWheelEvent(int delta, bool allowCTRLSHIFTHotkeysForSpeed = true)
        {
            // A negative delta steps the value the other way. Passing false also disables the
            // Ctrl/Shift speed keys.
            vs.DoMouseWheelEvent(delta, allowCTRLSHIFTHotkeysForSpeed);
        }
        /// <summary>
        /// Gibt die bevorzugte Größe des Windows-Forms-Elements an.
        /// </summary>
        /// <param name="constrainingSize">Die maximalen Abmessungen des Elements.</param>
        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size constrainingSize)
        {
            // The base size comes from the hosted control. It is only ever widened here, never
            // narrowed.
            System.Drawing.Size output = base.GetPreferredSize(constrainingSize);
            // Widening is skipped when the base reports width 0, so an unmeasured item stays at
            // zero. For example, base width 40 with MinWidth 60.7 becomes 60, because the int cast
            // truncates.
            if (output.Width > 0 && MinWidth > output.Width)
                output.Width = (int)MinWidth;
            return output;
        }
        /// <summary>
        /// Kurze statische Beschreibung, wird sie als Hinweistext/WatermarkText angezeigt sowie dem Namen des Slider vorangestellt
        /// </summary>
        /// <value>Ein kurzer überschriftsartiger Beschreibungstext</value>
        public string? Description { get => vs.Description; set => vs.Description = value; }

        /// <summary>
        /// Der Tooltip zur Klarstellung des Zwecks des Slider
        /// </summary>
        public new string? ToolTipText
        {
            // The tooltip is written to both the toolstrip item and the WPF slider, so it shows
            // whichever surface the mouse is over. The getter reads only the toolstrip side.
            get => base.ToolTipText; set
            {
                base.ToolTipText = value;
                vs.ToolTip = value;
            }
        }
        /// <summary>
        /// Text für die Anzeige der Einheit direkt im Zahlenfeld (8 pt HintText/WatermarkText bzw. 6 pt Button)
        /// </summary>
        public string? Unit { get => vs.Unit; set => vs.Unit = value; }
        /// <summary>
        /// Konfiguriert MinWidth. Folge: Die Breite dieses Control-Host ändert sich auch zur MinWidth.
        /// </summary>
        /// <value>MinWidth des Sliders</value>
        public double MinWidth
        {
            get => vs.MinWidth;
            set
            {
                // The inner slider is always updated, even when the host width does not need to
                // change.
                vs.MinWidth = value;
                // Width is only grown, never shrunk. The NaN guard leaves the width alone for an
                // unset value. For example, Width 50 with value 80.7 gives Width 80.
                if (Width < value && !double.IsNaN(value))
                    Width = (int)value;
            }
        }
        /// <summary>
        /// Konfiguriert MaxWidth. Folge: Die Breite dieses Control-Host ändert sich auch zur MaxWidth.
        /// </summary>
        /// <value>MaxWidth des Sliders</value>
        public double MaxWidth
        {
            get => vs.MaxWidth;
            set
            {
                // The inner slider is updated first. The host is then clamped down to the new
                // maximum.
                vs.MaxWidth = value;
                // Width is only shrunk, never grown. Infinity and NaN leave the host width
                // unchanged. For example, Width 120 with value 99.9 gives Width 99.
                if (Width > value && !double.IsNaN(value))
                    Width = (int)value;
            }
        }
        /// <summary>
        /// Anzahl der Stellen nach dem Komma, die bei Mausrad-Bewegungen genutzt werden sollten
        /// </summary>
        public int Decimals { get => vs.Decimals; set => vs.Decimals = value; }

        /// <summary>
        /// Absolute Minimum des Sliders
        /// </summary>
        /// <remarks>
        /// Der Absolute-Bereich stellt nicht die Unter- und Obergrenzen des Sliders dar, sondern setzt den Gültigkeitsbereich des separaten Min-/Max-Editbarkeit.
        /// Immer wenn diese Eigenschaft gesetzt wird, wird der MinSlider und der MaxSlider auf die Grenzen des Absolute-Bereichs begrenzt, sofern sie über/unter die Absolute-Bereichsgrenzen gehen.
        /// </remarks>
        /// <value>Absolute Minimum des Sliders. Default ist NaN. (früher Default double.NegativeInfinity)</value>
        public double AbsoluteMin
        {
            // While the inner slider is null, the getter reports NaN and setting has no effect.
            get => vs?.AbsoluteMin ?? double.NaN;
            set
            {
                // Per the remarks, the slider may clamp MinSlider and MaxSlider to this bound as a
                // side effect, so set the absolute range before the slider range.
                if (vs is not null)
                    vs.AbsoluteMin = value;
            }
        }
        /// <summary>
        /// Absolute Maximum des Sliders
        /// </summary>
        /// <remarks>
        /// Der Absolute-Bereich stellt nicht die Unter- und Obergrenzen des Sliders dar, sondern setzt den Gültigkeitsbereich des separaten Min-/Max-Editbarkeit.
        /// Immer wenn diese Eigenschaft gesetzt wird, wird der MinSlider und der MaxSlider auf die Grenzen des Absolute-Bereichs begrenzt, sofern sie über/unter die Absolute-Bereichsgrenzen gehen.
        /// </remarks>
        /// <value>Absolute Maximum des Sliders. Default ist NaN. (früher Default double.PositiveInfinity)</value>
        public double AbsoluteMax
        {
            get => vs?.AbsoluteMax ?? double.NaN;
            set
            {
                if (vs is not null)
                    vs.AbsoluteMax = value;
            }
        }
        /// <summary>
        /// MinMax im Smart-Mode ist von der ValueSlider-Bedienung zu verändern
        /// </summary>
        public bool MinMaxChangeableByUser
        {
            // This reports false while the inner slider is null, and writes are dropped silently.
            get => vs?.MinMaxChangeableByUser ?? false;
            set
            {
                if (vs is not null)
                    vs.MinMaxChangeableByUser = value;
            }
        }
        /// <summary>
        /// Mit dieser Eigenschaft können Sie angeben, wie viel sich der Wert ändern soll,
        /// wenn diese Steuerung den Fokus hat und der Benutzer die Richtungstaste drückt
        /// </summary>
        /// <remarks>Mit dieser Eigenschaft können Sie angeben, wie viel sich der Wert ändern soll, wenn diese Steuerung den Fokus hat und der Benutzer die Richtungstaste drückt</remarks>
        /// <value>Wert der kleinen Änderung</value>
        public double SmallChange
        {
            // NaN signals that no inner slider exists. It is not a real step size.
            get => vs?.SmallChange ?? double.NaN;
            set
            {
                if (vs is not null)
                    vs.SmallChange = value;
            }
        }
        /// <summary>
        /// Mit dieser Eigenschaft können Sie angeben, wie stark sich der Wert ändern soll,
        /// wenn der Benutzer auf den Abschnitt der Schiebeleiste links oder rechts vom Schieber klickt,
        /// oder wenn der Benutzer Seite-nach-oben oder Seite-nach-unten drückt
        /// </summary>
        /// <remarks>Mit dieser Eigenschaft können Sie angeben, wie stark sich der Wert ändern soll, wenn der Benutzer auf den Abschnitt der Schiebeleiste links oder rechts vom Schieber klickt, oder wenn der Benutzer Seite-nach-oben oder Seite-nach-unten drückt</remarks>
        /// <value>Wert der großen Änderung</value>
        public double LargeChange
        {
            // Like SmallChange, this reports NaN when there is no inner slider, and setting has no
            // effect.
            get => vs?.LargeChange ?? double.NaN;
            set
            {
                if (vs is not null)
                    vs.LargeChange = value;
            }
        }

        /// <summary>
        /// Zugriff auf das ValueSlider WPF-Element für Anpassungen anderer Eigenschaften, die nicht über dieses ToolStripItem-Interface erreichbar sind
        /// </summary>
        public ValueSlider ValueSlider
        {
            // This exposes the inner control directly. Changes made through it bypass the
            // host-side syncing done by IsEnabled, Visibility, ToolTipText and the width
            // properties.
            get => vs;
        }

        /// <summary>
        /// Wendet die übergebene Status-Information (siehe Get-Methode GetState) auf diese ValueSlider-Control an.
        /// </summary>
        /// <param name="state"></param>
        public void CommitState(ValueSliderState state)
        {
            // A null state, or a missing inner slider, makes this a no-op instead of throwing.
            if (vs is not null && state is not null)
                vs.CommitState(state);
        }
        #endregion
    }
}
