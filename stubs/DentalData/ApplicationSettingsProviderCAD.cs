// Stand-in for the host program's DentalData.ApplicationSettingsProviderCAD; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationSettingsProviderCAD
    {
        public bool BridgeSplitVisualizeAsMetalWithoutTruSmile { get; set; }
        public bool CubeMapSupport { get; set; }
        public bool DebugShowVisualizeToothModelFeatureLabelAllowEditing { get; set; }
        public bool DebugShowVisualizeToothModelFeatureLabelIgnorePartTypesWhenSelectingAll { get; set; }
        public string FilenameTemplate { get; set; }
        public bool ImplantPlanningMode { get; set; }
        public string LibDir { get; set; }
        public bool LoadSceneWithRenderEffectSettings { get; set; }
        public System.Collections.Generic.List<string> RenderEffectMaterialNameFolderIgnoredSuffixes { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> RenderEffectMaterialNameFolderIgnoredSuffixesOEM { get; set; } = new System.Collections.Generic.List<string>();
        public string RenderEffectsDir { get; set; }
        public bool SaveFileToProductionDisabled { get; set; }
        public bool SaveFileToProductionDisabledDeleteSuperfluousFiles { get; set; }
        public bool SaveSceneWithRenderEffectSettings { get; set; }
        public bool SecondarySceneViewControlAllowBackgroundGradient { get; set; }
        public bool SecondarySceneViewControlCacheScenes { get; set; }
        public bool SmileDesignApplyMouthShadingOnPreview { get; set; }
        public double SmileDesignShininessDefault { get; set; }
        public bool SmileDesignSupportSmileDesignToothEffect { get; set; }
        public double TouchScreenButtonHeight { get; set; }
        public int TouchScreenButtonLeftWhenNoDockingPossible { get; set; }
        public int TouchScreenButtonTopWhenNoDockingPossible { get; set; }
        public double TouchScreenButtonWidth { get; set; }
        public bool TruSmileAllowAllCeramic { get; set; }
        public bool TruSmileAllowAllCeramicIncludeScans { get; set; }
        public bool TruSmileAllowAllDistinguished { get; set; }
        public bool TruSmileAllowAllNatural { get; set; }
        public bool TruSmileAllowAllNaturalInSmileDesign { get; set; }
        public bool TruSmileAllowAllPlaster { get; set; }
        public bool TruSmileAllowIgnoreMaterials { get; set; }
        public bool TruSmileAllowSpecialModesToIgnoreTextures { get; set; }
        public bool TruSmileAlwaysIgnoreMaterialForBridgesOnPartialFrameWork { get; set; }
        public bool TruSmileAlwaysUseAnatomicCrownEffectForMockupToothAnatomicWaxup { get; set; }
        public bool TruSmileAlwaysUseAnatomicCrownEffectForPartialFrameWorkPontics { get; set; }
        public bool? TruSmileAlwaysUseAnatomicCrownEffectForPartialFrameWorkPonticsForMergedPontics { get; set; }
        public string TruSmileDefaultDrawModeOnFirstActivate { get; set; }
        public string TruSmileDefaultDrawModeOnStart { get; set; }
        public bool TruSmileLite { get; set; }
        public bool UseD3DInteropForMainViewer { get; set; }
        public bool UseTruSmileSettingsOfSourcePartForSingleToothMergedParts { get; set; }
        public bool UseTruSmileSettingsOfSourcePartForSingleToothMergedPartsButAlwaysMaterialSpecific { get; set; }
        public bool ViewerEnforceDrawSoonAllowBeginInvokeIfRequired { get; set; }
        public bool WaxupBottomAllowOnBarDesign { get; set; }
        public bool WaxupBottomAllowOnBarDesignRenderEffectForceAnatomicIfSameAsBar { get; set; }
    }
}
