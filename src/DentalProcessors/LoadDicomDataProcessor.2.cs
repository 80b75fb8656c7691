/*
 * A processor for loading DICOM data. It needs no tooth parts and offers itself only while the jaw
 * still has DICOM scans not yet populated. Its control is referenced by type-name string, and
 * accepting it does not flag the jaw's scene as needing a save.
 */
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class LoadDicomDataProcessor : IProcessor
    {
        /// <summary>
        /// Avoids to be set dirty on accept especially when no changes are made.
        /// </summary>
        public override bool SetJawNeedSaveSceneFlagAfterAccept => false;

        public LoadDicomDataProcessor()
        {
            ControlTypeName = "DentalProcessorControls.LoadDicomDataProcessorControl";
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return ToothPartTypeCollection.None;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }



        /// <summary>
        /// Returns the input list unchanged when it is null or empty, or when the first tooth's jaw
        /// still has unpopulated DICOM scans. Otherwise it returns an empty list. Only the first
        /// tooth's jaw is checked, and priority is left untouched.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth == null || tryTeeth.Count == 0 || tryTeeth[0].Jaw.DicomScansNotPopulatedYet.Count > 0)
            {
                return tryTeeth;
            }
            return new List<Tooth>();
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }
    }
}
