/*
 * Declares interaction statistics for a processor view: start and finish calls for mouse
 * interactions, a settable int setting, a type string and disposal.
 */
using System;
using DentalData;

namespace DentalHelperLib;

public interface IProcessorViewStatistics : IDisposable
{
    void MouseInteractionStatisticsStart(string keyword, ToothPartType? partType,
        ToothPart alsoStatisticsIntoThisPartMetaData = null);

    void MouseInteractionStatisticsFinish();

    int SoftwareInteractionStatisticsInMeshMetaDataAllowed { get; set; }
    string ProcessorControlTypeStatisticsString { get; }
}
