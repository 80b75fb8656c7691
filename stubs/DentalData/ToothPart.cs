// Stand-in for the host program's DentalData.ToothPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPart : DentalBaseDotNet.ViewerObject
    {
        public void ApplyTransformationToMesh() { }
        public DentalBaseDotNet.Vec3 AxisMesial { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }
        public System.Collections.Generic.Dictionary<string, DentalBaseDotNet.Matrix4> MeshDataMatrices { get; } = new System.Collections.Generic.Dictionary<string, DentalBaseDotNet.Matrix4>();
        public DentalBaseDotNet.Matrix4? GetMeshData_Matrix4(string key) { return MeshDataMatrices.TryGetValue(key, out var m) ? m : (DentalBaseDotNet.Matrix4?)null; }
        public void SetMeshData_Matrix4(string key, DentalBaseDotNet.Matrix4 matrix) { MeshDataMatrices[key] = matrix; }
        public DentalBaseDotNet.ITexture GetTexture(int channel) { return null; }
        public bool IsTextureEnabled(int channel) { return false; }
        public void SetTexture(int channel, bool enable, DentalBaseDotNet.ITexture texture) { }
        public string GetToothColorSelectionOrPredefinition(bool usePredefinition, bool ignoreMaterials = false) { return ToothColor; }
        public string ToothColor { get; set; }
        public bool HasVertexColoringLike2DTexture { get; set; }
        public bool IsRenderEffectDisabledLockAcquired { get; set; }
        public bool IsScrewRetainedOrHasSuperStructureScrewHoleCutByMergeParts { get; set; }
        public bool IsSplitBridge { get; set; }
        public bool? IsUpper { get; set; }
        public Jaw Jaw { get; set; }
        public string Material { get; set; }
        public System.Collections.Generic.List<ToothPart> MergedPartSourceToothParts { get; } = new System.Collections.Generic.List<ToothPart>();
        public event DentalConfig.OnMeshChangedEvent OnMeshChanged;
        public event System.Action<DentalBaseDotNet.ViewerObject, int, int, bool, bool> OnTextureChannelConfigurationChanged;
        public event System.Action<DentalBaseDotNet.ViewerObject> OnTruSmileUpdateNeeded;
        public bool Outline { get; set; }
        public ToothPartType PartType { get; set; }
        public System.Collections.Generic.Dictionary<string, int> ProcessorsUsed { get; } = new System.Collections.Generic.Dictionary<string, int>();
        public void SetProcessorsUsed(string processor) { ProcessorsUsed[processor] = ProcessorsUsed.TryGetValue(processor, out var n) ? n + 1 : 1; }
        public bool RenderEffectEnabled { get; set; }
        public string RenderEffectMaterial { get; set; }
        public string RenderEffect_ExternalDescription { get; set; }
        public bool SaveFileForProductionDisabledForThisPart { get; set; }
        public string SaveFileName { get; set; }
        public DentalBaseDotNet.RetVal SaveToFileForProduction(string fileName, DentalBaseDotNet.AsyncOperationWatchDog watchDog) { return DentalBaseDotNet.RetVal.ERROR; }
        public Scene Scene { get; set; }
        public void SetColorAndOpacityByType() { }
        public System.Collections.Generic.List<Tooth> Teeth { get; } = new System.Collections.Generic.List<Tooth>();
        public Tooth Tooth { get; set; }
        public string ToothColorRenderEffectName { get; set; }
        public ToothPart() { }
        public ToothPart(ToothPartType partType, Scene scene, string fileName) { PartType = partType; Scene = scene; }
    }
}
