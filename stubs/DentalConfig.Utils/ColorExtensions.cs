// Stand-in for the host program's colour extension methods in DentalConfig.Utils; it declares what DentalHelperLib uses of them.
namespace DentalConfig.Utils
{
    public static class ColorExtensions
    {
        public static System.Windows.Media.SolidColorBrush ToBrush(this System.Drawing.Color color)
        {
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        }
    }
}
