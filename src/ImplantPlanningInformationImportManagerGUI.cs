using System.Collections.Generic;
using DentalData;
using ImplantPlanningInfo = ImplantPlanningInfoFile.ImplantPlanningInfo;
using ImportStates = DentalHelperLib.ImplantPlanningInformationImportManager.ImportStates;

namespace DentalHelperLib
{
    /// <summary>
    /// The questions and notices of the implant planning import. The dialogs themselves are not
    /// part of this source tree; in their place every question is answered with the choice that
    /// declines (cancel, skip, load nothing) and notices show nothing.
    /// </summary>
    public static class ImplantPlanningInformationImportManagerGUI
    {
        public static ImportStates ShowMissedTeethInJawForPlannedToothModelsAndAskForProceeding(List<int> missedToothNumbers)
        {
            return ImportStates.CancelImportAndCloseProject;
        }

        public static ImportStates ShowInformationAboutMissingToothModelLibrariesAndAskUserHowToProceed(List<MissingToothModelLibrary> missingToothModelLibraries)
        {
            return ImportStates.CancelImportAndCloseProject;
        }

        public static void ShowNotificationAboutToothModelsWithModifiedShape(List<string> teeth)
        {
        }

        /// <summary>1 cancels.</summary>
        public static int ShowMissingJawScanOptions()
        {
            return 1;
        }

        /// <summary>0 loads the registration object by hand; 1 does not.</summary>
        public static int ShowMissingRegistrationObjectOptions()
        {
            return 1;
        }

        public static ToothPart ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(Scene scene, Jaw jaw, string header, string description, ToothPartType type)
        {
            return null;
        }

        public static void ShowExoNotificationAboutDifferenceBetweenJawScanAndDicomRegistrationObject()
        {
        }

        public static void ShowExoNotificationAboutAutomaticallyLoadedDicomRegistrationObject()
        {
        }

        /// <summary>1 cancels.</summary>
        public static int ShowWarningAboutInequalityBetweenLoadedJawScanAndRegistrationObject()
        {
            return 1;
        }

        /// <summary>
        /// The choice in the file list: Result 1 selects no file; SelectedBooleans are the import
        /// options ticked.
        /// </summary>
        public class ImplantPlanningInfoFileSelection
        {
            public int Result { get; set; }
            public List<bool> SelectedBooleans { get; set; } = new List<bool>();
        }

        public static ImplantPlanningInfoFileSelection ShowAllImplantPlanningInfoFileInProjectDirAndReturnSelectedFile(List<string> files, bool filesForBothJawsAvailable, out ImportStates importState)
        {
            importState = ImportStates.CancelImportAndCloseProject;
            return new ImplantPlanningInfoFileSelection { Result = 1 };
        }

        public static ImportStates ShowDialogForMissingProsthesisPart(ToothPartType type, bool isMandatory, JawType jawType)
        {
            return ImportStates.CancelImportAndCloseProject;
        }

        /// <summary>2 skips the jawbone mesh.</summary>
        public static int ShowDialogForInvalidLoadedJawboneMesh(ToothPartType jawbonePartType, ImplantPlanningInformationImportManager.JawboneMeshLoadResult loadState, JawType plannedJaw, bool canSkip)
        {
            return 2;
        }

        public static void ShowNotificationAboutMissingPanoramicCurveInformation()
        {
        }

        public static void ShowNotificationAboutMissingJawPlaneInformation()
        {
        }

        /// <summary>1 removes the sleeve and kit.</summary>
        public static int ShowWarningAboutInequalityBetweenLoadedAndPlannedSleevePosition(Tooth tooth, string plannedSleeveDescriptor)
        {
            return 1;
        }

        /// <summary>-1 skips both.</summary>
        public static int ShowDialogForImportOfModifiedJawScanFromPlanningOrGuideDesign(ImplantPlanningInfo ipi)
        {
            return -1;
        }

        /// <summary>1 skips.</summary>
        public static int ShowDialogForImportOfVirtuallyExtractedToothParts(ImplantPlanningInfo ipi)
        {
            return 1;
        }

        /// <summary>1 skips.</summary>
        public static int ShowDialogForImportOfModifiedJawScanFromGuideDesign(ImplantPlanningInfo ipi)
        {
            return 1;
        }

        public static void ShowInformationAboutFailedVirtualToothExtractionMeshInformation(List<FailedVirtualExtractionInformationToImport> failed)
        {
        }

        /// <summary>-1 imports nothing.</summary>
        public static int ShowDialogToImportProsthesisMeshForImmediateLoad(ImplantPlanningInfo ipi)
        {
            return -1;
        }
    }
}
