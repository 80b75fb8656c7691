using DentalBaseDotNet;

namespace DentalHelperLib;

/// <summary>
/// If PlanningReportAvailable == true, then only the property WatchDog is used for the time measurement of the current task.
/// Each control that shows a report must tract the current WatchDog that is given via this setter (please add the task to the list of the WatchDog)
/// Alternatively, if PlanningReportAvailable == false, the MultiStopWatch within the watchdog is used
/// </summary>
public interface IProcessorWithWatchDog
{
    /// <summary>
    /// The watchdog is the container of multiple stopwatches for each subtask (e.g. tooth part find) that is processing with the given jaw
    /// </summary>
    AsyncOperationWatchDog WatchDog { get; set; }
}
