// Stand-in for the host program's DentalConfig.Utils.ColorUtil; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public static class ColorUtil
    {
        public static string ColorToHexCode(System.Windows.Media.Color color)
        {
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        public static System.Windows.Media.Color ColorFromHSL(double hue, double saturation, double lightness)
        {
            double q = lightness < 0.5 ? lightness * (1 + saturation) : lightness + saturation - lightness * saturation;
            double p = 2 * lightness - q;
            return System.Windows.Media.Color.FromRgb(HueToByte(p, q, hue + 1.0 / 3), HueToByte(p, q, hue), HueToByte(p, q, hue - 1.0 / 3));
        }

        private static byte HueToByte(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            double v = t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
            return (byte)System.Math.Round(v * 255);
        }

        public static System.Windows.Media.GradientStopCollection CalculateHueGradient(float saturation, float lightness)
        {
            var stops = new System.Windows.Media.GradientStopCollection();
            for (int i = 0; i <= 6; i++)
            {
                stops.Add(new System.Windows.Media.GradientStop(ColorFromHSL(i / 6.0, saturation, lightness), i / 6.0));
            }
            return stops;
        }

        public static System.Windows.Media.GradientStopCollection CalculateSaturationGradient(float hue, float lightness)
        {
            return new System.Windows.Media.GradientStopCollection
            {
                new System.Windows.Media.GradientStop(ColorFromHSL(hue, 0, lightness), 0),
                new System.Windows.Media.GradientStop(ColorFromHSL(hue, 1, lightness), 1)
            };
        }

        public static System.Windows.Media.GradientStopCollection CalculateLightnessGradient(float hue, float saturation)
        {
            return new System.Windows.Media.GradientStopCollection
            {
                new System.Windows.Media.GradientStop(ColorFromHSL(hue, saturation, 0), 0),
                new System.Windows.Media.GradientStop(ColorFromHSL(hue, saturation, 0.5), 0.5),
                new System.Windows.Media.GradientStop(ColorFromHSL(hue, saturation, 1), 1)
            };
        }
        public static System.Windows.Media.Color ToWPFColor(this System.Drawing.Color color) { return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B); }

        // The host adjusts the luminance for contrast against the background: plain stand-in, the colour is kept.
        public static System.Drawing.Color GetLuminanceAdjustedColorForBackground(System.Drawing.Color background, System.Drawing.Color color, double minimumContrast)
        {
            return color;
        }

    }
}
