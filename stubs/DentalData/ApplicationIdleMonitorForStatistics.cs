// Stand-in for the host program's DentalData.ApplicationIdleMonitorForStatistics; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationIdleMonitorForStatistics
    {
    }
}
