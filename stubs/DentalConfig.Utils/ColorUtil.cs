// Stand-in for the host program's DentalConfig.Utils.ColorUtil; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public static class ColorUtil
    {
        public static System.Windows.Media.Color ToWPFColor(this System.Drawing.Color c) { return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B); }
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
    }
}
