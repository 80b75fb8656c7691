/*
 * Offers a processor that needs no tooth parts and applies to the given teeth only while the first
 * tooth's jaw still has unpopulated DICOM scans; accepting it leaves the jaw's save-scene flag
 * unset.
 */
using System.Collections.Generic;
using DentalData;

namespace DentalProcessors;

public class LoadDicomDataProcessor : DentalHelperLib.IProcessor
{
    /// <summary>
    /// Create and initialize a new LoadDicomDataProcessor.
    /// </summary>
    public LoadDicomDataProcessor()
    {
        this.ControlTypeName = "DentalProcessorControls.LoadDicomDataProcessorControl";
    }

    /// <inheritdoc />
    public override ToothPartTypeCollection GetRequiredParts()
    {
        return ToothPartTypeCollection.None;
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }

    /// <inheritdoc />
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
        // Null or empty input is returned unchanged, and only the first tooth's jaw decides for
        // the whole list; priority is never changed.
        if (tryTeeth == null || tryTeeth.Count == 0 || tryTeeth[0].Jaw.DicomScansNotPopulatedYet.Count > 0)
        {
            return tryTeeth;
        }
        // Once every scan is populated, nothing applies.
        return [];
    }

    /// <inheritdoc />
    public override void FinalizeAction()
    {
        base.FinalizeAction();
    }

    public override bool SetJawNeedSaveSceneFlagAfterAccept => false;
}
