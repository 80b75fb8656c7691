using System.Collections.Generic;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using ImplantInfo = ImplantPlanningInfoFile.ImplantInfo;

namespace DentalHelperLib
{
    public partial class ImplantPlanningInformationImportManager
    {
        /// <summary>
        /// Adds the planned implants of the file to the scene: the planned config of each implant is
        /// added to its tooth through the implant library manager, the part is aligned to the
        /// implant's reference system from the file (in scan coordinates after an accepted DICOM
        /// registration, else in DICOM coordinates) and the drilling channel is made by the
        /// injected delegate, if one is given. Implants without a matching state, or whose part
        /// cannot be loaded, are logged and skipped.
        /// </summary>
        public void AddImplantPartsFromImportedImplantPlanningInformationToScene(Jaw jaw, Scene scene,
            ImplantPlanningInfoFile.ImplantPlanningInfo ipi,
            List<ImportedImplantLibraryState> plannedOrMissingImplantConfigs,
            List<ImplantPlanningInfoFile.ImplantPlanningInfo> allIPIFilesToImport,
            CreateDrillingChannelForImplantDelegate createDrillingChannelForImplantDelegate)
        {
            if (jaw == null || scene == null || ipi == null || ipi.ImplantInfos == null || plannedOrMissingImplantConfigs == null)
                return;

            foreach (ImplantInfo implantInfo in ipi.ImplantInfos)
            {
                ImportedImplantLibraryState state = plannedOrMissingImplantConfigs.Find(s => s.PlannedImplantConfig != null && s.PlannedTooth != null &&
                    s.PlannedTooth.ToothNumber == implantInfo.ToothNumberFDI && string.Equals(s.PlannedImplantConfigCAMDescriptor, implantInfo.ImplantLibraryEntryDescriptor));
                if (state == null)
                    continue;

                ToothPart implantPart = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(state.PlannedImplantConfig, ToothPartType.Implant, state.PlannedTooth, scene);
                if (implantPart == null)
                {
                    ErrorReporting.AddSessionEvent("Import implant planning information: implant creation for " + state.PlannedImplantConfigCAMDescriptor + " failed!");
                    continue;
                }

                ImplantLibraryReferenceCoordinateSystem importedReferenceSystem =
                    ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable
                        ? new ImplantLibraryReferenceCoordinateSystem(implantInfo.ImplantAxisOcclusalInScanCoordinates, implantInfo.ImplantAxisImplantOrientationInScanCoordinates, implantInfo.ImplantReferencePointInScanCoordinates)
                        : new ImplantLibraryReferenceCoordinateSystem(implantInfo.ImplantAxisOcclusalInDicomCoordinates, implantInfo.ImplantAxisImplantOrientationInDicomCoordinates, implantInfo.ImplantReferencePointInDicomCoordinates);
                if (ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable)
                    importedReferenceSystem = importedReferenceSystem.GetTransformed(GetTransformationOfRegistrationObjectUsedForPlanning(ipi));

                ImplantLibraryReferenceCoordinateSystem.AlignAlreadyLoadedImplantLibraryPartToSpecificReferenceCoordinateSystem(implantPart, state.PlannedImplantConfig, importedReferenceSystem);
                implantPart.ApplyTransformationToMeshAndToothPartAxes();

                if (createDrillingChannelForImplantDelegate != null && implantPart is PlanningImplant planningImplant)
                    createDrillingChannelForImplantDelegate(planningImplant);
            }
        }
    }
}
