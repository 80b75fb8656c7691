// Stand-in for the host program's DentalData.ApplicationInteractionMonitorForStatistics; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    /// <summary>
    /// Start is empty, the event never fires, and Dispose only sets IsDisposed.
    /// </summary>
    public class ApplicationInteractionMonitorForStatistics : System.IDisposable
    {
        public ApplicationInteractionMonitorForStatistics(bool InteractionIsActive, bool StartTimeRecording, string statisticsKeyword, IApplicationIdleMonitorService applicationIdleMonitorService, IApplicationStatisticsService applicationStatisticsService) { StatisticsKeyword = statisticsKeyword; }
        public string StatisticsKeyword { get; }
        public object Tag { get; set; }
        public bool IsDisposed { get; private set; }
        public System.TimeSpan UnidleTimeOverall { get; }
        public event System.EventHandler OnStatisticsEmitNow;
        public void Start() { }
        public void Dispose() { IsDisposed = true; }
    }
}
