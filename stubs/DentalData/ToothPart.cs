// Stand-in for the host program's DentalData.ToothPart; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
namespace DentalData
{
    [System.Serializable]
    public class ToothPart : DentalBaseDotNet.ViewerObject
    {
        public System.Collections.Generic.List<Tooth> Teeth { get; set; } = new System.Collections.Generic.List<Tooth>();
        public ToothPartType PartType { get; set; }
        public bool? IsUnregistered { get; set; }
        public bool? IsUpper { get; set; }
        public bool? IsLower { get; set; }
        public Jaw Jaw { get; set; }
        public bool UseVertexColoring { get; set; }
        private readonly System.Collections.Generic.Dictionary<string, object> _meshData = new System.Collections.Generic.Dictionary<string, object>();
        public int? GetMeshData_Int(string key) { object value; return _meshData.TryGetValue(key, out value) ? (int?)value : null; }
        public void SetMeshData_Int(string key, int value) { _meshData[key] = value; }
        public System.Collections.Generic.List<int> GetMeshData_IntArray(string key) { object value; return _meshData.TryGetValue(key, out value) ? new System.Collections.Generic.List<int>((System.Collections.Generic.List<int>)value) : null; }
        public void SetMeshData_IntArray(string key, System.Collections.Generic.IEnumerable<int> value) { _meshData[key] = new System.Collections.Generic.List<int>(value); }
        public string SaveFileName { get; set; }



        public DentalBaseDotNet.Vec3 Location { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }
        public DentalBaseDotNet.Vec3 AxisMesial { get; set; }



        public Tooth Tooth { get; set; }
        public ToothPart()
        {
        }
        public ToothPart(ToothPartType partType, Scene scene) : base(scene) { PartType = partType; Scene = scene; }
        public int WasCreatedByEngineBuild { get; set; }
        public string HashFromFileOnLoad { get; set; }
        public Scene Scene { get; set; }
        public void InitMeshAcceleratorsForPointSearch()
        {
        }
        public ObjectPartInfo findNearestPoint(Vec3 point, double maxDistance) { return null; }
        // Names of the processors that ran on this part, with their counts.
        public Dictionary<string, int> ProcessorsUsed { get; set; } = new Dictionary<string, int>();
        public bool GetProcessorsUsed(string processorTypeName) => GetProcessorsUsedCount(processorTypeName) > 0;
        public int GetProcessorsUsedCount(string processorTypeName) => ProcessorsUsed.TryGetValue(processorTypeName, out int n) ? n : 0;
        // Engine work (writing the mesh): plain stand-in that writes nothing and reports failure.
        public bool SaveToFileForProduction(string fileName, System.Threading.CancellationToken cancellationToken) { return false; }
        // Engine work (colouring): plain stand-in.
        public void SetColorAndOpacityByType() { }
        // Engine work (axes from the mesh): plain stand-in.
        public void UpdateMesialAndOcclusalAxisFromMetaData(Tooth tooth) { }
        public static string GenerateUserConsolidatedReadableStringForListOfToothParts(IEnumerable<ToothPart> parts, string separator) => string.Join(separator, parts.Select(p => p.Name));

        // The mesh meta-data: named values kept with the mesh; setting null removes the entry.
        private void SetMeshData(string key, object value) { lock (_meshData) { if (value == null) _meshData.Remove(key); else _meshData[key] = value; } }
        private T GetMeshData<T>(string key) where T : class { lock (_meshData) { return _meshData.TryGetValue(key, out object v) ? v as T : null; } }
        private T? GetMeshDataValue<T>(string key) where T : struct { lock (_meshData) { return _meshData.TryGetValue(key, out object v) && v is T t ? t : (T?)null; } }
        public IEnumerable<string> GetMeshDataKeys() { lock (_meshData) { return _meshData.Keys.ToList(); } }
        public void SetMeshData_String(string key, string value) => SetMeshData(key, value);
        public string GetMeshData_String(string key) => GetMeshData<string>(key);
        public void SetMeshData_Int(string key, int? value) => SetMeshData(key, value);
        public void SetMeshData_Double(string key, double? value) => SetMeshData(key, value);
        public double? GetMeshData_Double(string key) => GetMeshDataValue<double>(key);
        public void SetMeshData_Matrix4(string key, Matrix4? value) => SetMeshData(key, value);
        public Matrix4? GetMeshData_Matrix4(string key) => GetMeshDataValue<Matrix4>(key);
        public void SetMeshData_Point(string key, Vec3? value, bool inLocalCoordinates = false) => SetMeshData(key, value);
        public Vec3? GetMeshData_Point(string key, bool inLocalCoordinates = false) => GetMeshDataValue<Vec3>(key);
        public void SetMeshData_Direction(string key, Vec3? value, bool inLocalCoordinates = false, bool normalize = false) => SetMeshData(key, value);
        public Vec3? GetMeshData_Direction(string key, bool inLocalCoordinates = false) => GetMeshDataValue<Vec3>(key);
        public int? GetMeshData_IntArraySize(string key) => GetMeshData<List<int>>(key)?.Count;
        public void SetMeshData_PointArray(string key, IEnumerable<Vec3> value, bool inLocalCoordinates = false) => SetMeshData(key, value?.ToList());
        public List<Vec3> GetMeshData_PointArray(string key, bool inLocalCoordinates = false) => GetMeshData<List<Vec3>>(key)?.ToList();
        public void SetMeshData_DirectionArray(string key, IEnumerable<Vec3> value, bool inLocalCoordinates = false, bool normalize = false) => SetMeshData(key, value?.ToList());
        public List<Vec3> GetMeshData_DirectionArray(string key, bool inLocalCoordinates = false) => GetMeshData<List<Vec3>>(key)?.ToList();
        // The SHA hash of the file the mesh was loaded from, as stored under the key.
        public bool GetMeshData_HashSHAFromFile(string key, out string hash) { hash = GetMeshData_String(key); return hash != null; }
        public void ApplyTransformationToMesh() { }
        public void ApplyTransformationToMeshAndToothPartAxes() { }
        public DentalBaseDotNet.ABox3 BoundingBox { get; set; }
        public DentalBaseDotNet.OBox3 BoundingBoxO_XY { get; set; }
        public DentalBaseDotNet.OBox3 GetBoundingBoxO_XY(DentalBaseDotNet.Vec3 axisOcclusal, DentalBaseDotNet.Vec3 axisMesial) => BoundingBoxO_XY;
        public object ChildObjectParent { get; set; }
        public System.Drawing.Color ColorDiffuse { get; set; }
        public void CopyMeshFrom(ToothPart other) { }
        protected override void Dispose(bool disposing) { IsDisposedViewerObject = true; }
        public double EstimateHeight(DentalBaseDotNet.Vec3 axis) { return 0; }
        public string FileName { get; set; }
        public Dictionary<string, object> MeshData => _meshData;
        public void SetMeshData_Matrix4(string key, DentalBaseDotNet.Matrix4 value) { MeshData[key] = value; }
        public void SetMeshData_Double(string key, double value) { MeshData[key] = value; }
        public void SetMeshData_IntArray(string key, int[] value) { SetMeshData(key, value?.ToList()); }
        public void SetMeshData_Direction(string key, DentalBaseDotNet.Vec3 value) { MeshData[key] = value; }
        public void SetMeshData_OBox3(string key, DentalBaseDotNet.OBox3 value) { MeshData[key] = value; }
        public void SetMeshData_PointArray(string key, List<DentalBaseDotNet.Vec3> value, bool closed) { MeshData[key] = value; }
        public void SetMeshData_DirectionArray(string key, List<DentalBaseDotNet.Vec3> value, bool normalize, bool closed = false) { MeshData[key] = value; }
        public static string HashFromFileOnLoad_ComputeNow(string fileName) { using (var sha = System.Security.Cryptography.SHA256.Create()) using (var s = System.IO.File.OpenRead(fileName)) return System.BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""); }
        public void SetMeshData_HashSHAFromFile(string fileName, string key, bool computeNow = false) { MeshData[key] = HashFromFileOnLoad_ComputeNow(fileName); }
        public void SetMeshData_HashSHAFromFile_LoadToothPartFileHash(string fileName, bool computeNow, bool storeFileName) { SetMeshData_HashSHAFromFile(fileName, "LoadToothPartFileHash", computeNow); }
        public bool HashFromFileOnLoad_IsStillEqualTo(string fileName) { return HashFromFileOnLoad != null && System.IO.File.Exists(fileName) && HashFromFileOnLoad == HashFromFileOnLoad_ComputeNow(fileName); }
        public void InitMeshAccelerators() { }
        public void InvertMeshOrientation() { }
        public bool IsAddedToViewer { get; set; }
        public bool IsMeshObject { get; set; }
        public DentalBaseDotNet.MouseColliderState IsMouseCollider { get; set; }
        public JawType JawType { get; set; }
        public DentalData.LibraryPartInfoNS.LibraryPartInfo LibraryPartInfo { get; set; }
        public DentalBaseDotNet.Matrix4 MatrixToWorld { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public string Name { get; set; }
        public void RemovePart()
        {
            foreach (var tooth in Teeth.ToArray())
            {
                tooth.RemovePart(this);
            }
        }
        public double RenderDepthOffsetInWorldUnits { get; set; }
        public bool SerializationDisabled { get; set; }
        public void SetObject3D(object object3D) { }
        public void UpdateShortName() { }
        public int VertexCount { get; set; }
        public string GetMeshChecksum() { return null; }
        public DentalBaseDotNet.RetVal SaveToFile(DentalBaseDotNet.MeshFileFormat format, string fileName) { return DentalBaseDotNet.RetVal.utilization_failed; }
        public void SetMeshData_HashSHAFromFile(string fileName, string key, bool computeNow, bool storeFileName) { MeshData[key] = HashFromFileOnLoad_ComputeNow(fileName); }
        public bool IsVirtuallyExtracted { get; set; }
        public string NameOverrideForDisplay { get; set; }
        public string NameOverrideForDisplayOrName => NameOverrideForDisplay ?? Name;
        public bool? IsInBothJaws { get; set; }
        public ToothPart(ToothPartType partType, Scene scene, string fileName) : base(scene)
        {
            PartType = partType; Scene = scene; FileName = fileName;
            if (System.IO.File.Exists(fileName)) HashFromFileOnLoad = HashFromFileOnLoad_ComputeNow(fileName);
        }
        public DentalBaseDotNet.Matrix4 CurrentJawTransformation { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public bool DeformableModeActive { get; set; }
        public bool TeethExistUnsynchronizedCheck => Teeth.Count > 0;
        public ViewerObjectChangeNumbers ViewerObjectChangeNumbers { get; set; } = new ViewerObjectChangeNumbers();
        public static System.Collections.Generic.List<ToothPartType> SelfIntersectingToothParts { get; set; } = new System.Collections.Generic.List<ToothPartType>();
        public static System.Collections.Generic.List<ToothPartType> FullJawCapPartTypes { get; set; } = new System.Collections.Generic.List<ToothPartType>();
        public ToothPart ToothSharedWith(ToothPart other)
        {
            return other != null && System.Linq.Enumerable.Any(Teeth, other.Teeth.Contains) ? other : null;
        }
        private readonly System.Collections.Generic.List<DentalConfig.OnMeshChangedEvent> _meshChangedHandlers = new System.Collections.Generic.List<DentalConfig.OnMeshChangedEvent>();
        public void OnMeshChangedAddEventHandlerIfNotExists(DentalConfig.OnMeshChangedEvent handler)
        {
            if (_meshChangedHandlers.Contains(handler))
            {
                return;
            }
            _meshChangedHandlers.Add(handler);
            OnMeshChanged += handler;
        }
        public DentalBaseDotNet.Vec3 GetCenter()
        {
            return Location;
        }
        public System.Collections.Generic.Dictionary<ToothPartType, System.WeakReference> MergedPartSourceToothPartsGetByType(System.Collections.Generic.IEnumerable<ToothPartType> types, bool recursive = false)
        {
            return new System.Collections.Generic.Dictionary<ToothPartType, System.WeakReference>();
        }
        public DentalBaseDotNet.ViewerObject ExtractMeshPart(DentalBaseDotNet.FeatureLabel include, DentalBaseDotNet.FeatureLabel exclude)
        {
            return null;
        }
        public void SetMeshFrom(ToothPart other, bool copyMatrix, bool raiseEvents)
        {
        }
        public void InitMeshAcceleratorsIfNotPerformanceCritical(bool forRays = false, bool forPointSearch = false)
        {
        }
        // Engine work (writing the mesh): plain stand-in that writes nothing and reports failure.
        public DentalBaseDotNet.RetVal SaveToFileForProduction(string fileName, DentalBaseDotNet.AsyncOperationWatchDog watchDog) { return DentalBaseDotNet.RetVal.ERROR; }
        public DentalBaseDotNet.ITexture GetTexture(int channel) { return null; }
        public bool IsTextureEnabled(int channel) { return false; }
        public void SetTexture(int channel, bool enable, DentalBaseDotNet.ITexture texture) { }
        public string GetToothColorSelectionOrPredefinition(bool usePredefinition, bool ignoreMaterials = false) { return ToothColor; }
        public string ToothColor { get; set; }
        public bool HasVertexColoringLike2DTexture { get; set; }
        public bool IsRenderEffectDisabledLockAcquired { get; set; }
        public bool IsScrewRetainedOrHasSuperStructureScrewHoleCutByMergeParts { get; set; }
        public bool IsSplitBridge { get; set; }
        public string Material { get; set; }
        public System.Collections.Generic.List<ToothPart> MergedPartSourceToothParts { get; private set; } = new System.Collections.Generic.List<ToothPart>();
        [field: System.NonSerialized] public event DentalConfig.OnMeshChangedEvent OnMeshChanged;
        [field: System.NonSerialized] public event System.Action<DentalBaseDotNet.ViewerObject, int, int, bool, bool> OnTextureChannelConfigurationChanged;
        [field: System.NonSerialized] public event System.Action<DentalBaseDotNet.ViewerObject> OnTruSmileUpdateNeeded;
        public bool Outline { get; set; }
        public void SetProcessorsUsed(string processor) { ProcessorsUsed[processor] = ProcessorsUsed.TryGetValue(processor, out var n) ? n + 1 : 1; }
        public bool RenderEffectEnabled { get; set; }
        public string RenderEffectMaterial { get; set; }
        public string RenderEffect_ExternalDescription { get; set; }
        public bool SaveFileForProductionDisabledForThisPart { get; set; }
        public string ToothColorRenderEffectName { get; set; }

        public bool IsMeshObjectShared { get; set; }
        public int GetProcessorsUsedCount(System.Type processorType) => GetProcessorsUsedCount(processorType.ToString());
        public void SetProcessorsUsed(System.Type processorType) { ProcessorsUsed[processorType.ToString()] = GetProcessorsUsedCount(processorType) + 1; }
        [field: System.NonSerialized] public event System.EventHandler<EnumerableExtensions.OnToothPartChangedEventArgs> OnToothPartMeshModified;
        public void RaiseOnToothPartMeshModified(EnumerableExtensions.OnToothPartChangedEventArgs e) { OnToothPartMeshModified?.Invoke(this, e); }
        public void DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLog() { }
        public void InitMeshAcceleratorsForRays() { }
        public JawSceneHistoryToken WasCreatedByEngineInformation { get; set; }
        public void MergedPartSourceToothPartAdd(ToothPart part)
        {
            (MergedPartSourceToothParts ??= new System.Collections.Generic.List<ToothPart>()).Add(part);
        }
        public void MergedPartSourceToothPartClear() { MergedPartSourceToothParts = null; }
        public void OverwriteProcessorUsed(System.Collections.Generic.Dictionary<string, int> processorsUsed)
        {
            ProcessorsUsed = new System.Collections.Generic.Dictionary<string, int>(processorsUsed);
        }
        public ToothPart(Scene scene) : base(scene) { Scene = scene; }
        public string ToothNumberStringForDisplay => string.Join(", ", Teeth.ConvertAll(t => t.ToothNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        public bool? IsUnregisteredReSaveFileDoneOnce { get; set; }
        public ulong LastChangedTimeInMs { get; set; }
        // Stores the SHA-256 of the file (hex) under "LoadToothPartFileHash".
        public void SetMeshData_HashSHAFromFile_LoadToothPartFileHash(string fileName, object hashAlgorithm, object fileContent)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = System.IO.File.OpenRead(fileName))
            {
                SetMeshData("LoadToothPartFileHash", System.BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""));
            }
        }
        // The host's production-output listeners are not here: nothing is raised.
        public void RaiseOnSaveToFileForProductionEvent(ToothPart sender, ToothPart part, string fileName, int result) { }
        // Mesh transformations are engine work: the axes are not changed here.
        public void ApplyTransformationToToothPartAxes(DentalBaseDotNet.Matrix4 matrix) { }
        public void CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(ToothPart other)
        {
            CopyMeshFrom(other);
            CopyMeshDataFrom(other);
            PartType = other.PartType;
            FileName = other.FileName;
            Name = other.Name;
            NameShort = other.NameShort;
            ColorDiffuse = other.ColorDiffuse;
            Opacity = other.Opacity;
            UseVertexColoring = other.UseVertexColoring;
            RenderMaterial = other.RenderMaterial;
            RenderEffectName = other.RenderEffectName;
            IsUnregistered = other.IsUnregistered;
            IsConfidential = other.IsConfidential;
            ProcessorsUsed = new Dictionary<string, int>(other.ProcessorsUsed);
        }
        public bool KeepsOriginalColorEvenOnCollision { get; set; }
        // Engine work (volume meshes, shared meshes): nothing here.
        public float GetVolumeMeshIsoLevel() { return 0f; }
        public void SetSharedMesh(DentalBaseDotNet.ViewerObject other, bool share) { }
        // Shares the mesh of another part (engine work); the stand-in does nothing.
        public DentalBaseDotNet.OBox3 GetBoundingBoxO_XY(DentalBaseDotNet.Vec3 axisOcclusal) => BoundingBoxO_XY;
        public DentalBaseDotNet.RenderMaterial RenderMaterial_FreeformingAllowed { get; set; }
        public void SetSharedMesh(DentalBaseDotNet.ViewerObject other) { }
    }
}
