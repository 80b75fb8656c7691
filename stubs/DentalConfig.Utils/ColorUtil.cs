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
        public static System.Drawing.Color ToWinformsColor(System.Windows.Media.Color c) { return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B); }
        public static void ColorToHSV(System.Windows.Media.Color c, out double hue, out double saturation, out double value)
        {
            double r = c.R / 255.0, g = c.G / 255.0, b = c.B / 255.0;
            double max = System.Math.Max(r, System.Math.Max(g, b)), min = System.Math.Min(r, System.Math.Min(g, b)), d = max - min;
            hue = d == 0 ? 0 : max == r ? 60 * (((g - b) / d) % 6) : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
            if (hue < 0) hue += 360;
            saturation = max == 0 ? 0 : d / max;
            value = max;
        }
        public static System.Windows.Media.Color ColorFromHSV(double hue, double saturation, double value)
        {
            double c = value * saturation, x = c * (1 - System.Math.Abs((hue / 60) % 2 - 1)), m = value - c;
            double r = 0, g = 0, b = 0;
            if (hue < 60) { r = c; g = x; } else if (hue < 120) { r = x; g = c; } else if (hue < 180) { g = c; b = x; } else if (hue < 240) { g = x; b = c; } else if (hue < 300) { r = x; b = c; } else { r = c; b = x; }
            return System.Windows.Media.Color.FromRgb((byte)System.Math.Round((r + m) * 255), (byte)System.Math.Round((g + m) * 255), (byte)System.Math.Round((b + m) * 255));
        }

        // The host adjusts the luminance for contrast against the background: plain stand-in, the colour is kept.
        public static System.Drawing.Color GetLuminanceAdjustedColorForBackground(System.Drawing.Color background, System.Drawing.Color color, double minimumContrast)
        {
            return color;
        }
    }
}
