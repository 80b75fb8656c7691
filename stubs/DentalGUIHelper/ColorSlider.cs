// Stand-in for the host program's DentalGUIHelper.ColorSlider (a slider whose track shows a colour gradient); it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public delegate void ColorSliderColorChangedEventHandler(object source, System.Windows.Media.Color color);

    public class ColorSlider : System.Windows.Controls.UserControl
    {
        public System.Windows.Media.Color Color1 { get; set; }

        public System.Windows.Media.Color Color2 { get; set; }

        public System.Windows.Media.GradientStopCollection ColorGradient { get; set; }

        public double Value { get; set; }

        public event ColorSliderColorChangedEventHandler OnColorChanged;
    }
}
