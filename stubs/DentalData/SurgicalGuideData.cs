// Stand-in for the host program's DentalData.SurgicalGuideData; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    [System.Serializable]
    public class SurgicalGuideData
    {
        public DentalData.SurgicalGuide.LoadedToothPartsAfterImplantPlanningInformationImport LoadedToothPartsAfterImportInformation { get; set; } = new DentalData.SurgicalGuide.LoadedToothPartsAfterImplantPlanningInformationImport();
        public bool HasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport { get; set; }
        public bool InconsistenciesDuringImplantPlanningImportButUserContinued { get; set; }
        public Dictionary<Tooth, SurgicalGuideConfigurationAfterImplantPlanningInformationImport> OriginalPlannedAndImportedSurgicalGuideConfigurations { get; } = new Dictionary<Tooth, SurgicalGuideConfigurationAfterImplantPlanningInformationImport>();
        public List<Tooth> TeethWithInconsistentImportedImplants { get; } = new List<Tooth>();
        public SurgicalGuideDesignInformationPerJaw SurgicalGuideDesignInformation { get; set; } = new SurgicalGuideDesignInformationPerJaw();
        public class SurgicalGuideDesignInformationPerJaw { public Dictionary<JawType, SurgicalGuideDesignInformationOfJaw> Entries { get; } = new Dictionary<JawType, SurgicalGuideDesignInformationOfJaw>(); public SurgicalGuideDesignInformationOfJaw GetForJaw(JawType jawType) => Entries.TryGetValue(jawType, out var info) ? info : null; public void RemoveForJaw(JawType jawType) { Entries.Remove(jawType); }
            public JawType AvailableJaw { get; set; }
            // The static jaw is the lower jaw, the moving jaw the upper one.
            public SurgicalGuideDesignInformationOfJaw GetForStaticJaw() => GetForJaw(JawType.LowerJaw);
            public SurgicalGuideDesignInformationOfJaw GetForMovingJaw() => GetForJaw(JawType.UpperJaw);
            public ToothPart GetBaseMeshForStaticJaw() => GetForStaticJaw()?.PartUsedForGuideDesign;
            public ToothPart GetBaseMeshForMovingJaw() => GetForMovingJaw()?.PartUsedForGuideDesign;
        }
        public class SurgicalGuideDesignInformationOfJaw : SurgicalGuideDesignInformation
        {
            public GuideTypes SelectedGuideType { get; set; }
        }
        public bool IsEdentulousCaseWithoutAnchorPinsButUserProceeds { get; set; }
        public bool HasIntersectionsWithBottomAfterFreeformingButUserProceeds { get; set; }
        public bool HasCollissionWithInvasivPartsButUserProceeds { get; set; }
        public bool HasIntersectionsWithClearanceObjectsButUserProceeds { get; set; }
        public bool BaseMeshesForGuideDesignWereModifiedByUser { get; set; }
        public bool HasIntersectionsBetweenStackguideAndMasterGuide { get; set; }
        public List<SurgicalGuideLayerInformation> AllSurgicalGuideLayers { get; set; } = new List<SurgicalGuideLayerInformation>();
        public Dictionary<ToothPart, string> ChecksumsOfMergedParts { get; set; }
        public enum GuideTypes { BoneSupportedJawWalker }
        // The current configuration against the one recorded at import (OriginalPlannedAndImportedSurgicalGuideConfigurations);
        // a tooth without a record has no change. A drill protocol was recorded by its library identifier.
        public bool HasImportedSleeveConfigurationChanged(DentalData.SurgicalGuide.Sleeve sleeve, Tooth tooth)
        {
            if (!OriginalPlannedAndImportedSurgicalGuideConfigurations.TryGetValue(tooth, out var original))
                return false;
            return sleeve?.SleeveKeyword != original.SleeveKeyword || sleeve?.SleeveInnerRadiusKeyword != original.SleeveTypeKeyword || sleeve?.SleeveHeightKeyword != original.SleeveSubTypeKeyword
                || (sleeve?.ManualRotationAngle ?? 0) != original.SleeveManualRotationAngle || (sleeve?.PositionOffset ?? 0) != original.SleevePositionOffset;
        }
        public bool HasImportedKitConfigurationChanged(DentalData.SurgicalGuide.Kit kit, Tooth tooth)
        {
            return OriginalPlannedAndImportedSurgicalGuideConfigurations.TryGetValue(tooth, out var original) && kit?.KitKeyword != original.KitKeyword;
        }
        public bool HasImportedDrillProtocolConfigurationChanged(DentalData.SurgicalGuide.DrillProtocol drillProtocol, Tooth tooth)
        {
            if (!OriginalPlannedAndImportedSurgicalGuideConfigurations.TryGetValue(tooth, out var original))
                return false;
            object imported = original.DrillProtocolCAMDescriptor == null ? null : Config.ProtocolLibrary.GetLibraryItemFromIdentifier(original.DrillProtocolCAMDescriptor);
            return imported != (object)drillProtocol;
        }
    }
}
