// Stand-in for the host program's DentalConfig.SolverenSystemHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class SolverenSystemHelper
    {
        public static bool DpiAdvancedWindowsOperatingSystemFunctionalsSupported { get; set; }
    }
}
