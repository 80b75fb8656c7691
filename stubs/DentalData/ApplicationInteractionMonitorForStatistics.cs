// Stand-in for the host program's DentalData.ApplicationInteractionMonitorForStatistics; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationInteractionMonitorForStatistics
    {
    }
}
