/*
 * Code-behind for a colour file editor. It keeps the RGB and HSL slider gradients in step with the
 * current colour, and sends edits from the Other tab's controls to the view model's ColorEditor.
 * Each of those controls names its property through its Tag, and its new value is passed on as
 * text. Choosing a row in the data grid resets these controls and then fills them from the entry's
 * numeric properties. The edit and action buttons start view model commands themselves.
 */
using DentalConfig;
using DentalGUIHelper;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ComboBox = System.Windows.Controls.ComboBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Binding = System.Windows.Data.Binding;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaktionslogik für ColorFileManagerControl.xaml
    /// </summary>
    public partial class ColorFileManagerControl : UserControl
    {
        /// <summary>
        /// Read once, in the constructor. A DataContext assigned later is not seen by the handlers.
        /// </summary>
        private ColorFileManagerViewModel viewModel;
        /// <summary>
        /// False until an entry is selected and while its values are loaded into the controls, so
        /// the property handlers below send nothing to the view model then. This also keeps
        /// ResetOtherValues from pushing defaults back into the editor.
        /// </summary>
        private bool _propertyUpdatesEnabled = false;

        public ColorFileManagerControl()
        {
            InitializeComponent();

            // Read after InitializeComponent, so a DataContext set in the XAML is already there.
            viewModel = DataContext as ColorFileManagerViewModel;
        }

        /// <summary>
        /// Each slider shows its own channel running from 0 to 255, with the other two channels
        /// held at the current colour. For colour (100, 150, 200), R goes from (0, 150, 200) to
        /// (255, 150, 200). Alpha is always 255.
        /// </summary>
        private void RGBSliderChanged(object source, Color color)
        {
            R.Color1 = Color.FromArgb(255, 0, color.G, color.B);
            R.Color2 = Color.FromArgb(255, 255, color.G, color.B);

            G.Color1 = Color.FromArgb(255, color.R, 0, color.B);
            G.Color2 = Color.FromArgb(255, color.R, 255, color.B);

            B.Color1 = Color.FromArgb(255, color.R, color.G, 0);
            B.Color2 = Color.FromArgb(255, color.R, color.G, 255);
        }

        private void HSLSliderChanged(object source, Color color)
        {
            // The handler may run before all three named sliders are assigned. The colour argument
            // is not used; the values are read from the sliders.
            if (H == null || S == null || L == null)
                return;

            float hValue = (float)H.Value;
            float sValue = (float)S.Value;
            float lValue = (float)L.Value;

            // Each gradient is computed from the values of the other two sliders.
            H.ColorGradient = DentalConfig.Utils.ColorUtil.CalculateHueGradient(sValue, lValue);
            S.ColorGradient = DentalConfig.Utils.ColorUtil.CalculateSaturationGradient(hValue, lValue);
            L.ColorGradient = DentalConfig.Utils.ColorUtil.CalculateLightnessGradient(hValue, sValue);
        }

        /// <summary>
        /// submits settings bound to textbox when pressing enter
        /// </summary>
        private void SubmitTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null) return;

            // Other keys go on to the text box. Enter writes the text to the binding source at
            // once and is marked handled.
            if (e.Key == Key.Enter)
            {
                BindingExpression bindingExpression = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
                if (bindingExpression != null)
                {
                    bindingExpression.UpdateSource();
                }
                e.Handled = true;
            }

        }

        private void NumericPropertySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            var slider = sender as ValueSlider;
            if (slider == null)
                return;

            if(!_propertyUpdatesEnabled)
                return;

            // Tag holds the property keyword, so every slider wired to this handler needs a Tag.
            var propertyName = slider.Tag.ToString();

            // The value is sent with three decimals in invariant culture, so 0.5 becomes "0.500".
            // A null value is passed as null.
            viewModel.ColorEditor.UpdateNumericProperty(propertyName, e.NewValue?.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        }

        private void b_NumericProperty_ValueChanged(object sender, RoutedEventArgs e)
        {
            ToggleButton button = sender as ToggleButton;
            if (button == null)
                return;

            if (!_propertyUpdatesEnabled)
                return;

            var propertyName = button.Tag.ToString();

            // A nullable bool gives "True" or "False", or an empty string for null.
            // ShowNumericProperty reads these back with bool.TryParse.
            viewModel.ColorEditor.UpdateNumericProperty(propertyName, button.IsChecked.ToString());
        }

        private void cb_NumericProperty_ValueChanged(object sender, RoutedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (cb == null)
                return;

            if (!_propertyUpdatesEnabled)
                return;

            var propertyName = cb.Tag.ToString();

            // The index is sent as text and is -1 when nothing is selected.
            viewModel.ColorEditor.UpdateNumericProperty(propertyName, cb.SelectedIndex.ToString());
        }

        private void tb_NumericProperty_ValueChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb == null)
                return;

            if (!_propertyUpdatesEnabled)
                return;

            var propertyName = tb.Tag.ToString();

            // Sent on every text change, not only on Enter.
            viewModel.ColorEditor.UpdateNumericProperty(propertyName, tb.Text);
        }

        /// <summary>
        /// Puts the Other tab back to defaults, so that a property the new entry lacks does not
        /// keep the previous entry's value.
        /// </summary>
        private void ResetOtherValues()
        {
            OpacitySlider.Value = OpacitySlider.DefaultValue;
            Shine.Value = Shine.DefaultValue;
            BackSideColorScaling.Value = BackSideColorScaling.DefaultValue;
            LightingOverrideAmbient.Value = LightingOverrideAmbient.DefaultValue;
            LightingOverrideDiffuse.Value = LightingOverrideDiffuse.DefaultValue;
            LightingOverrideSpecular.Value = LightingOverrideSpecular.DefaultValue;
            LightingOverrideShine.Value = LightingOverrideShine.DefaultValue;
            LigthingOverrideMode.SelectedValue = 0;
            TextureWhiteMode.IsChecked = false;
            TextureLightingOverrideSettingsBaseType.Text = "";
        }

        /// <summary>
        /// Makes the row's entry the edited one and shows its numeric properties in the controls
        /// of the Other tab; property updates are held back while the controls are loaded.
        /// </summary>
        private void ColorFileDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _propertyUpdatesEnabled = false;
            // Reset and load happen only after SelectedEntry has changed, and the flag is turned
            // back on only once the controls show this entry.
            viewModel.SelectedEntry = ColorFileDataGrid.SelectedItem as PrimaryColorFileEntry;
            ResetOtherValues();
            if (viewModel.SelectedEntry != null)
            {
                foreach (ColorFileEntry property in viewModel.SelectedEntry.NumericProperties)
                {
                    ShowNumericProperty(property);
                }
            }
            _propertyUpdatesEnabled = true;
        }

        private void ShowNumericProperty(ColorFileEntry property)
        {
            // Sliders are parsed in invariant culture, to match the "0.000" text that
            // NumericPropertySlider_ValueChanged sends.
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            foreach (FrameworkElement control in new FrameworkElement[] { OpacitySlider, Shine, BackSideColorScaling, LightingOverrideAmbient, LightingOverrideDiffuse, LightingOverrideSpecular, LightingOverrideShine, LigthingOverrideMode, TextureWhiteMode, TextureLightingOverrideSettingsBaseType })
            {
                // Controls are matched by Tag against the keyword. The loop does not stop at a
                // match, so every control sharing that Tag gets the value.
                if (control.Tag?.ToString() != property.Keyword)
                    continue;

                // A value that does not parse is not written to a slider, combo box or toggle
                // button, so that control keeps its reset value.
                if (control is ValueSlider slider && double.TryParse(property.Value, System.Globalization.NumberStyles.Float, invariant, out double number))
                    slider.Value = number;
                else if (control is ComboBox cb && int.TryParse(property.Value, out int index))
                    cb.SelectedIndex = index;
                else if (control is ToggleButton button && bool.TryParse(property.Value, out bool isChecked))
                    button.IsChecked = isChecked;
                else if (control is TextBox tb)
                    tb.Text = property.Value;
            }
        }

        /// <summary>
        /// Selects the row of the clicked edit button and opens the colour editor on it.
        /// </summary>
        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // Selecting the row raises SelectionChanged, which loads the entry into the view model
            // before the command runs. The command also runs when the sender has no entry.
            if ((sender as FrameworkElement)?.DataContext is PrimaryColorFileEntry entry)
            {
                ColorFileDataGrid.SelectedItem = entry;
            }
            viewModel.EditColorEntryCommand.Execute(null);
        }

        /// <summary>
        /// Runs the button's command on press rather than on release, for any mouse button. Marking
        /// the event handled keeps the press from reaching the button's own click handling.
        /// </summary>
        private void ActionButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Button button))
            {
                return;
            }
            e.Handled = true;
            var cmd = button.Command;
            var cmdParam = button.CommandParameter;

            // Nothing happens when the button has no command or when CanExecute returns false.
            if (cmd != null && cmd.CanExecute(cmdParam))
            {
                // manually trigger the command
                cmd.Execute(cmdParam);
            }
        }

    }
}
