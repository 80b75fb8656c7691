// Stand-in for the host program's DentalData.SmileDesignInterfaceHelper; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SmileDesignInterfaceHelper
    {
        public static bool IsSmileDesignOpen { get; set; }
    }
}
