// Stand-in for the host program's DentalData.ApplicationSettingsProviderCAD; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationSettingsProviderCAD
    {
        public bool DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix { get; set; }
        public bool? DentalProjectLoadToothModelsPreferForImmediateLoad { get; set; }
        public int ImmediateLoadForEdentulousCaseProsthesisMeshImportOption { get; set; }
        public bool ImmediateLoadPreserveAdvancedReconstructionTypesFromDentalProject { get; set; }
        public int ImmediateLoadReducedJawboneMeshFromBoneReductionPlanningDefaultImportOption { get; set; }
        public bool ImplantPlanningDebugMode { get; set; }
        public bool ImplantPlanningMode { get; set; }
        public int ImportImplantPlanningInformationLoadModifiedJawScanFromGuideDesignDefaultOption { get; set; }
        public int ImportImplantPlanningInformationLoadVirtualToothExtractionMeshInformationDefaultOption { get; set; }
        public string LibDir { get; set; }
        public bool LibDir_MakePathRelativeTo(ref string path) { if (string.IsNullOrEmpty(LibDir) || path == null || !path.StartsWith(LibDir, System.StringComparison.OrdinalIgnoreCase)) return false; path = path.Substring(LibDir.Length).TrimStart('\\', '/'); return true; }
        public bool LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref string path, Jaw jaw = null, bool signalizeFileNotFounds = false) { return System.IO.File.Exists(path); }
        public bool LoadToothPartSaveHash { get; set; }
        public bool UnitTestMode { get; set; }
        public bool LibDir_MakePathRelativeTo(ref string path, Jaw jaw) => LibDir_MakePathRelativeTo(ref path);
    }
}
