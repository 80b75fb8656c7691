// Stand-in for the host program's DentalData.ImplantConfig; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
namespace DentalData
{
    public class ImplantConfig
    {
        public System.Drawing.Color SelectedReferenceColor { get; set; }
        public string DisplayInformationDescriptorForSelected { get; set; }

        public DentalData.ImplantPlanning.ImplantLibraryEntry SelectedLibraryEntry { get; set; }

        public DentalData.ImplantPlanning.ImplantTypeConfig SelectedType { get; set; }

        public DentalData.ImplantPlanning.ImplantSubtypeConfig SelectedSubtype { get; set; }
        public string CAMDescriptorForSelected { get; set; }
        public bool ConfigurationEquals(ImplantConfig other, bool compareSelection = false) { return ReferenceEquals(this, other); }
        public string GetFilenameOfTheMeshUsedFor(ToothPartType type) { return null; }
        public bool IsSigned { get; set; }
        public ToothPart LoadImplantPart(Scene scene, ToothPartType type) { return null; }
        public ToothPart LoadImplantPartFromCompatibleImplantConfig(Scene scene, ToothPartType type, ImplantConfig newConfig, ToothPart loadedPart) { return null; }
        public double? SelectedBoneHeightOffset { get; set; }
        public double SelectedBoneLevelToCatalogOffset { get; set; }
        public List<string> SelectedImplantConnectionIDs { get; set; } = new List<string>();
        public string SelectedImplantID { get; set; }
        public DentalBaseDotNet.Matrix4? SelectedMatrixToSecondaryConnection { get; set; }
        public DentalBaseDotNet.Vec3 SelectedSecondaryConnectionAxisImplantOrientation { get; set; }
        public DentalBaseDotNet.Vec3 SelectedSecondaryConnectionAxisOcclusal { get; set; }
        public DentalBaseDotNet.Vec3 SelectedSecondaryConnectionReferencePoint { get; set; }
        public void SetSelectedRecursive(IImplantLibraryEntry entry) { }
        public string SelectedStockAbutmentSupportFileName { get; set; }
        public string SelectedFixationSupportFilename { get; set; }
        public object SelectedSubTypeOrTypeOrLibraryEntry { get; set; }
        public void UpdateImplantPerFileProperties(ToothPart part, ToothPartType partType) { }
        public bool IsSelectionValid() { return SelectedSubTypeOrTypeOrLibraryEntry != null; }
        public void SetSelectedRecursive(object selection) { SelectedSubTypeOrTypeOrLibraryEntry = selection; }
        public double SelectedReferenceHeightOffset { get; set; }
        public double? SelectedImplantLengthOfficialForDisplay { get; set; }
        public double? SelectedImplantBodyDiameterOfficialForDisplay { get; set; }
        public double? SelectedImplantPlatformDiameterOfficialForDisplay { get; set; }
        public DentalBaseDotNet.Vec3 SelectedAxisOcclusal { get; set; }
        public double SelectedReferenceRotationOffset { get; set; }
        public DentalBaseDotNet.Vec3 SelectedAxisAsymmetric { get; set; }
        // Engine geometry; the stand-in returns the zero vector.
        public DentalBaseDotNet.Vec3 CalculateReferencePointForImplant(DentalData.ImplantPlanning.PlanningImplant implant) { return default(DentalBaseDotNet.Vec3); }
    }
}
