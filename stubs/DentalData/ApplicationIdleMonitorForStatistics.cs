// Stand-in for the host program's DentalData.ApplicationIdleMonitorForStatistics; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationIdleMonitorForStatistics : System.IDisposable
    {
        public ApplicationIdleMonitorForStatistics(string keywordPrefix, string keywordPostfix, bool IdleActiveMode, IApplicationIdleMonitorService applicationIdleMonitorService, IApplicationStatisticsService applicationStatisticsService) { }
        public void Dispose() { }
    }
}
