/*
 * Records usage statistics for one processor view. The constructor logs load events under a short
 * name built from the processor and view type names and starts an idle monitor; Dispose logs the
 * end event and stops the monitors. In between, MouseInteractionStatisticsStart times mouse
 * interaction under a keyword, reusing the running monitor when the keyword and tooth part match.
 * It can also add the measured time to that tooth part's mesh metadata in deci-seconds. When the
 * short name is blank, the load event, the idle monitor and all mouse timing are skipped.
 */
using DentalConfig;
using DentalConfig.Ioc;
using DentalData;
using System;

namespace DentalHelperLib;

public class ProcessorViewStatistics : IProcessorViewStatistics
{
    private IApplicationIdleMonitorService _applicationIdleMonitorService;
    private IApplicationStatisticsService _applicationStatisticsService;
    private bool _IsDisposed;
    private ApplicationIdleMonitorForStatistics _idleMonitorForStatistics;
    private string _processorControlTypeStatisticsString;
    private ApplicationInteractionMonitorForStatistics _mouseInteractionStatistics;

    /// <summary>
    /// Read from application settings for each new instance: 0 or less blocks writes into mesh
    /// metadata, 1 allows them only for crown-generation tooth parts, and 2 or more allows any
    /// tooth part that is not disposed.
    /// </summary>
    public int SoftwareInteractionStatisticsInMeshMetaDataAllowed { get; set; } = DentalData.Config.ApplicationSettings.SoftwareInteractionStatisticsInMeshMetaDataAllowed;

    /// <summary>
    /// A null type gives a null name, which the other constructor rejects with ArgumentException;
    /// both services are then resolved from DependencyLocator.
    /// </summary>
    public ProcessorViewStatistics(Type processorViewType, Type processorType, bool? IsInsideWizard)
        : this((processorViewType != null) ? processorViewType.Name : null, (processorType != null) ? processorType.Name : null, IsInsideWizard, null, null)
    {
    }

    public ProcessorViewStatistics(string processorViewTypeName, string processorTypeName, bool? IsInsideWizard, IApplicationIdleMonitorService applicationIdleMonitorService = null, IApplicationStatisticsService applicationStatisticsService = null)
    {
        if (string.IsNullOrEmpty(processorViewTypeName)) throw new ArgumentException("The value cannot be null or empty.", "processorViewTypeName");
        if (string.IsNullOrEmpty(processorTypeName)) throw new ArgumentException("The value cannot be null or empty.", "processorTypeName");
        _applicationIdleMonitorService = applicationIdleMonitorService ?? DependencyLocator.GetDependency<IApplicationIdleMonitorService>();
        _applicationStatisticsService = applicationStatisticsService ?? DependencyLocator.GetDependency<IApplicationStatisticsService>();
        _processorControlTypeStatisticsString = ProcessorTypeStatisticsStringGenerateFromTypeNameWithControl(processorTypeName, processorViewTypeName);
        string statControlProcessor = _processorControlTypeStatisticsString;
        // Returning here leaves no idle monitor, and Dispose and the mouse timing methods then
        // skip logging as well.
        if (string.IsNullOrWhiteSpace(statControlProcessor))
        {
            return;
        }
        _applicationStatisticsService.StatisticsLogUsage("DPCClassLoaded." + statControlProcessor);
        // A null IsInsideWizard logs only the load event, without a wizard or expert-mode event.
        if (IsInsideWizard.HasValue)
        {
            if (IsInsideWizard.Value)
            {
                _applicationStatisticsService.StatisticsLogUsage("DPCClassLoadedInWizard." + statControlProcessor);
            }
            else
            {
                _applicationStatisticsService.StatisticsLogUsage("DPCClassLoadedInExpertMode." + statControlProcessor);
            }
        }
        if (_idleMonitorForStatistics == null)
        {
            _idleMonitorForStatistics = new ApplicationIdleMonitorForStatistics("DPCClass", "." + statControlProcessor, IdleActiveMode: true, _applicationIdleMonitorService, _applicationStatisticsService);
        }
    }

    /// <summary>
    /// Replace removes every occurrence, not just prefixes and suffixes. Longer patterns such as
    /// "ProcessorViewModel" run before "ProcessorView" and "Processor" so they are removed whole.
    /// For example, "DentalProcessors.ViewModels.MarginLineProcessorViewModel" becomes
    /// "MarginLine".
    /// </summary>
    public static string ProcessorTypeStatisticsStringGenerateFromTypeName(string processorTypeName)
    {
        if (processorTypeName == null)
        {
            return null;
        }
        return processorTypeName.Replace("DentalProcessors.ViewModels.", "").Replace("DentalProcessors.Views.", "").Replace("DentalProcessors.Models.", "").Replace("DentalProcessorControls.", "")
            .Replace("ProcessorControl", "")
            .Replace("DentalProcessors.", "")
            .Replace("ProcessorViewModel", "")
            .Replace("ProcessorView", "")
            .Replace("Processor", "")
            .Replace("ViewModel", "")
            .Replace(".", "");
    }

    /// <summary>
    /// Both names are shortened first. A blank name or a "NonInteractive" control yields the other
    /// name, and a name that contains the other wins. Otherwise both are joined: control "Slider"
    /// and processor "Offset" give "Slider_Offset".
    /// </summary>
    public static string ProcessorTypeStatisticsStringGenerateFromTypeNameWithControl(string processorTypeName, string controlTypeName)
    {
        processorTypeName = ProcessorTypeStatisticsStringGenerateFromTypeName(processorTypeName);
        controlTypeName = ProcessorTypeStatisticsStringGenerateFromTypeName(controlTypeName);
        if (string.IsNullOrWhiteSpace(controlTypeName))
        {
            return processorTypeName;
        }
        if (string.IsNullOrWhiteSpace(processorTypeName))
        {
            return controlTypeName;
        }
        if (controlTypeName == "NonInteractive")
        {
            return processorTypeName;
        }
        if (processorTypeName.Contains(controlTypeName))
        {
            return processorTypeName;
        }
        if (controlTypeName.Contains(processorTypeName))
        {
            return controlTypeName;
        }
        return controlTypeName + "_" + processorTypeName;
    }

    public void Dispose()
    {
        // A repeated call returns here, so the end event is logged and the monitors are released
        // only once.
        if (_IsDisposed)
        {
            return;
        }
        _IsDisposed = true;
        if (!string.IsNullOrWhiteSpace(_processorControlTypeStatisticsString))
        {
            _applicationStatisticsService.StatisticsLogUsage("DPCClassEnded." + _processorControlTypeStatisticsString);
        }
        MouseInteractionStatisticsFinish();
        if (_idleMonitorForStatistics != null)
        {
            _idleMonitorForStatistics.Dispose();
            _idleMonitorForStatistics = null;
        }
    }

    public string ProcessorControlTypeStatisticsString => _processorControlTypeStatisticsString;

    public void MouseInteractionStatisticsStart(string keyword, ToothPartType? partType, ToothPart alsoStatisticsIntoThisPartMetaData = null)
    {
        if (string.IsNullOrWhiteSpace(_processorControlTypeStatisticsString))
        {
            return;
        }
        // The keyword is the short name, "_MouseDeciSeconds_", the given keyword and, when given,
        // "_" plus the part type name.
        string statKeyword = _processorControlTypeStatisticsString + "_MouseDeciSeconds_" + keyword + (partType.HasValue ? ("_" + partType.Value) : "");
        if (_mouseInteractionStatistics != null && !_mouseInteractionStatistics.IsDisposed)
        {
            // A tooth part that may not receive statistics is treated as no part, both for the
            // reuse check and for the new monitor.
            if (alsoStatisticsIntoThisPartMetaData != null && !MouseInteractionStatisticsAllowedForToothPart(alsoStatisticsIntoThisPartMetaData))
            {
                alsoStatisticsIntoThisPartMetaData = null;
            }
            var (hadOld, oldToothPart) = MouseInteractionStatisticsOldToothPart(_mouseInteractionStatistics);
            // The running monitor is restarted only for the same keyword when neither side has a
            // tooth part or both have the same part object; otherwise it is finished and replaced.
            if (_mouseInteractionStatistics.StatisticsKeyword == statKeyword && ((alsoStatisticsIntoThisPartMetaData == null && !hadOld) || (alsoStatisticsIntoThisPartMetaData != null && alsoStatisticsIntoThisPartMetaData == oldToothPart)))
            {
                _mouseInteractionStatistics.Start();
                return;
            }
            MouseInteractionStatisticsFinish();
        }
        _mouseInteractionStatistics = new ApplicationInteractionMonitorForStatistics(InteractionIsActive: true, StartTimeRecording: true, statKeyword, _applicationIdleMonitorService, _applicationStatisticsService);
        if (alsoStatisticsIntoThisPartMetaData != null)
        {
            // A weak reference lets the tooth part be collected while the monitor lives; once it
            // is gone, nothing is written to its metadata.
            _mouseInteractionStatistics.Tag = new WeakReference<ToothPart>(alsoStatisticsIntoThisPartMetaData);
            _mouseInteractionStatistics.OnStatisticsEmitNow += delegate
            {
                TimeSpan unidleTimeOverall = _mouseInteractionStatistics.UnidleTimeOverall;
                // Active time is rounded to deci-seconds with a floor of 1 and added to the stored
                // value: 2.34 s adds 23, and 0.04 s rounds to 0 but adds 1.
                if (unidleTimeOverall.TotalSeconds >= 0.01)
                {
                    string meshDataKey = _mouseInteractionStatistics.StatisticsKeyword;
                    var (hadOld, oldToothPart) = MouseInteractionStatisticsOldToothPart(_mouseInteractionStatistics);
                    if (hadOld && oldToothPart != null && !oldToothPart.IsDisposedViewerObject && !string.IsNullOrWhiteSpace(meshDataKey) && MouseInteractionStatisticsAllowedForToothPart(oldToothPart))
                    {
                        meshDataKey = "Statistics_" + meshDataKey;
                        int storedDeciSeconds = oldToothPart.GetMeshData_Int(meshDataKey) ?? 0;
                        oldToothPart.SetMeshData_Int(meshDataKey, storedDeciSeconds + Math.Max(1, (int)Math.Round(unidleTimeOverall.TotalSeconds * 10.0)));
                    }
                }
            };
        }
    }

    private bool MouseInteractionStatisticsAllowedForToothPart(ToothPart toothPart)
    {
        if (SoftwareInteractionStatisticsInMeshMetaDataAllowed <= 0)
        {
            return false;
        }
        if (toothPart == null || toothPart.IsDisposedViewerObject)
        {
            return false;
        }
        if (SoftwareInteractionStatisticsInMeshMetaDataAllowed >= 2)
        {
            return true;
        }
        if (SoftwareInteractionStatisticsInMeshMetaDataAllowed == 1 && CrownGenerationToothPartInformation.IsCrownGenerationToothPart(toothPart))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Succeeds only when the monitor's tag is a weak reference whose tooth part is still alive.
    /// </summary>
    private static (bool Success, ToothPart ToothPart) MouseInteractionStatisticsOldToothPart(ApplicationInteractionMonitorForStatistics monitor)
    {
        if (monitor.Tag is WeakReference<ToothPart> wr && wr.TryGetTarget(out var tp))
        {
            return (Success: true, ToothPart: tp);
        }
        return (Success: false, ToothPart: null);
    }

    /// <summary>
    /// Called before a monitor is replaced and from Dispose; disposing the monitor ends its timing.
    /// </summary>
    public void MouseInteractionStatisticsFinish()
    {
        if (_mouseInteractionStatistics != null)
        {
            _mouseInteractionStatistics.Dispose();
            _mouseInteractionStatistics = null;
        }
    }
}
