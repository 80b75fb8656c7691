// Stand-in for the host program's DentalBaseDotNet.DentalBaseNatives; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DentalBaseNatives
    {
        public static void RunWithNativeExceptionHandling(System.Threading.ParameterizedThreadStart run, object argument)
        {
            run(argument);
        }
        public static ulong GetCurrentTimeValue() => (ulong)System.Diagnostics.Stopwatch.GetTimestamp();
        // False colours are engine work: no colour (Color.Empty).
        public static System.Drawing.Color FalseColor(double value, double min, double max) => System.Drawing.Color.Empty;
        public static System.Drawing.Color FalseColorInv(double value, double min, double max) => System.Drawing.Color.Empty;
        public static System.Drawing.Color FalseColorWithoutGreen(double value, double min, double max) => System.Drawing.Color.Empty;
        public static System.Drawing.Color FalseColorWithoutGreenInv(double value, double min, double max) => System.Drawing.Color.Empty;
        public static System.Drawing.Color FalseColorCyanMappedToZero(double value, double min, double max) => System.Drawing.Color.Empty;
        public static System.Drawing.Color FalseColorCyanMappedToZeroInv(double value, double min, double max) => System.Drawing.Color.Empty;
        public static System.Drawing.Color FalseColorHSL(double value, int saturation, int lightness) => System.Drawing.Color.Empty;
        // File extensions of the host's encrypted mesh formats: settings a caller sets (none by default).
        public static string CryptoMeshLoadExtension { get; set; }
        public static string CryptoMeshSaveExtension { get; set; }
        public static string CryptoPointCloudWithNormalsExtension { get; set; }
    }
}
