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
        /// <summary>The mesh file of each part type that the selection provides; a caller puts them here.</summary>
        public Dictionary<ToothPartType, string> MeshFileNames { get; } = new Dictionary<ToothPartType, string>();
        /// <summary>The configs whose selection fits onto this one's (see ImplantLibraryFilter.SelectedIsCompatible); a caller puts them here.</summary>
        public List<ImplantConfig> CompatibleImplantConfigs { get; } = new List<ImplantConfig>();
        public string GetFilenameOfTheMeshUsedFor(ToothPartType type) { return MeshFileNames.TryGetValue(type, out string fileName) ? fileName : null; }
        public bool IsSigned { get; set; }
        // The part of the requested type from the config's mesh file in its library's directory, null
        // where it has none; reading the mesh is engine work and not done here.
        public ToothPart LoadImplantPart(Scene scene, ToothPartType type)
        {
            string fileName = GetFilenameOfTheMeshUsedFor(type);
            return fileName == null ? null : new ToothPart(type, scene, System.IO.Path.Combine(SelectedLibraryEntry?.FullDirectoryName ?? "", fileName));
        }
        // The new config's part of the requested type; placing it on the loaded part is engine work.
        public ToothPart LoadImplantPartFromCompatibleImplantConfig(Scene scene, ToothPartType type, ImplantConfig newConfig, ToothPart loadedPart) { return newConfig?.LoadImplantPart(scene, type); }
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
