// Stand-in for the host program's DentalBaseDotNet.ViewerObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    [System.Serializable]
    public class ViewerObject : System.IDisposable
    {
        public class Backup_TemporarilyDisabledLock : System.IDisposable
        {
            public Backup_TemporarilyDisabledLock(ViewerObject viewerObject) { }
            public void Dispose() { }
        }
        public class DisappearLock : System.IDisposable
        {
            public DisappearLock(ViewerObject viewerObject) { }
            public void Dispose() { }
        }
        public class RenderEffectDisabledLock : System.IDisposable
        {
            public RenderEffectDisabledLock(ViewerObject viewerObject) { }
            public void Dispose() { }
        }
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            IsDisposedViewerObject = true;
        }
        public string FileName { get; set; }
        public bool IsConfidential { get; set; }
        public Viewer Viewer { get; set; }
        public bool Visible { get; set; }
        public double Opacity { get; set; } = 1.0;
        public bool IsDisposedViewerObject { get; set; }
        public MouseColliderState IsMouseCollider { get; set; }
        public DentalData.MouseColliderVisibilityHotkeyBehavior IsMouseColliderVisibilityHotkeyBehavior { get; set; }
        // The mesh is engine data; the stand-in holds only the counts a caller sets.
        public int TriangleCount { get; set; }
        public int VertexCount { get; set; }
        public string VisibilityGroupName { get; set; }
        public bool Visible_Consider_AutoHide_And_DrawStyle { get { return Visible; } }
        public string Name { get; set; }
        public string NameShort { get; set; }
        public bool FreeformingAllowed { get; set; }
        public virtual void Refresh(bool vertices, bool normals, bool colors, bool textures) { }
        /// <summary>Stores a new mesh step after the current one (later steps are dropped); refused while backups are disabled.</summary>
        public virtual RetVal Backup_StoreData(bool synchronize)
        {
            if (Backup_TemporarilyDisabled)
                return RetVal.ERROR_NO_CHANGES_SINCE_LAST_BACKUP;
            Backup_RemoveAllAfterID(_backupCurrentStep);
            _backupStepTimes.Add(++_backupClock);
            _backupCurrentStep = _backupStepTimes.Count - 1;
            return RetVal.NO_ERROR;
        }
        public bool? IsFreeformingDisallowedGrayOutEnabled { get; set; }
        public virtual void updateIlluminationColorToObject3d() { }
        public Matrix4 MatrixToWorld { get; set; } = Matrix4.Identity;

        public bool Wireframe { get; set; }
        public Matrix4 MatrixFromWorld
        {
            get { return MatrixToWorld.Inverse(); }
            set { MatrixToWorld = value.Inverse(); }
        }
        public bool IsAddedToViewer { get; set; }
        public OBox3 BoundingBoxO { get; set; }
        public ViewerObject ChildObjectParent { get; set; }
        public void ChildObjectRemove(ViewerObject child) { if (child != null && child.ChildObjectParent == this) child.ChildObjectParent = null; _childObjects.Remove(child); }
        // Engine work (moves the mesh's vertices; MatrixToWorld stays as it is): plain stand-in.
        public void ApplyTransformationToMeshRelative(Matrix4 m) { }
        // Engine work (the mesh itself): plain stand-in.
        public void SetMeshToPointCloud(System.Collections.Generic.IEnumerable<Vec3> points) { }
        // Engine work (writing the mesh): plain stand-in that writes nothing and reports failure.
        public bool SaveToFile(MeshFileFormat format, string fileName) { return false; }
        // Engine work (bounding box of the mesh): no mesh here, so the box stays empty.
        public OBox3 GetBoundingBoxO_XY(Vec3 axisZ, Vec3 axisX) { return new OBox3(); }
        public void SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(ViewerObject other) { }
        public static class TextureRegion
        {
            // The false-colour texture slot: the older copy of the antagonist-distance code passes 2
            // where the built copy names FIRST_USER, next to its own DistanceTextureId = 2.
            public const int FIRST_USER = 2;
        }
        public object Tag { get; set; }
        /// <summary>The opacity, negative when hidden.</summary>
        public double OpacitySignedWithVisibility
        {
            get { return Visible ? Opacity : -Opacity; }
            set
            {
                Visible = value >= 0;
                Opacity = System.Math.Abs(value);
            }
        }
        public bool SerializationDisabled { get; set; }
        public int ViewerObjectID { get; set; }
        public RenderMaterial RenderMaterial { get; set; } = new RenderMaterial();
        public System.Drawing.Color ColorAmbient { get; set; }
        public System.Drawing.Color ColorDiffuse { get; set; }
        public double LineThickness { get; set; }
        /// <summary>The translation part of MatrixToWorld.</summary>
        public Vec3 Location
        {
            get { return MatrixToWorld * Vec3.Zero; }
            set
            {
                var m = MatrixToWorld * Matrix4.Identity;
                m.SetColumn(3, value);
                MatrixToWorld = m;
            }
        }
        [field: System.NonSerialized] public event DentalConfig.OnMeshChangedEvent OnMeshChanged;
        [field: System.NonSerialized] public event DentalData.OnVisibilityChangedEvent OnVisibilityChanged;
        [field: System.NonSerialized] public event DentalData.OnRenderEffectChangedEventHandler OnRenderEffectChanged;
        private readonly System.Collections.Generic.Dictionary<int, ITexture> _textures = new System.Collections.Generic.Dictionary<int, ITexture>();
        private readonly System.Collections.Generic.Dictionary<int, bool> _texturesEnabled = new System.Collections.Generic.Dictionary<int, bool>();
        private readonly System.Collections.Generic.Dictionary<int, DentalData.TextureMaterialMode> _textureModes = new System.Collections.Generic.Dictionary<int, DentalData.TextureMaterialMode>();
        private readonly System.Collections.Generic.Dictionary<int, bool> _materialOverrides = new System.Collections.Generic.Dictionary<int, bool>();
        public void SetTexture(int region, bool enabled, ITexture texture)
        {
            _textures[region] = texture;
            _texturesEnabled[region] = enabled;
        }
        public ITexture GetTexture(int region)
        {
            ITexture t;
            return _textures.TryGetValue(region, out t) ? t : null;
        }
        public void RemoveTexture(int region)
        {
            _textures.Remove(region);
            _texturesEnabled.Remove(region);
        }
        public bool IsTextureEnabled(int region)
        {
            bool e;
            return _texturesEnabled.TryGetValue(region, out e) && e;
        }
        public void SetTextureMaterialMode(int region, DentalData.TextureMaterialMode mode)
        {
            _textureModes[region] = mode;
        }
        public DentalData.TextureMaterialMode GetTextureMaterialMode(int region)
        {
            DentalData.TextureMaterialMode m;
            return _textureModes.TryGetValue(region, out m) ? m : default(DentalData.TextureMaterialMode);
        }
        public void SetMaterialOverrideForTextures(int region, bool value)
        {
            _materialOverrides[region] = value;
        }
        public bool GetMaterialOverrideForTextures(int region)
        {
            bool v;
            return _materialOverrides.TryGetValue(region, out v) && v;
        }
        // Engine work (rendering, mesh algorithms): the stand-ins do nothing or return a neutral result.
        public void SetTextureClamping(int region, int mode, bool value)
        {
        }
        public void SetDistanceShaderVisualizationEnabledFlag(int region, bool enabled, bool invalidateGPUData)
        {
        }
        public void SetColorDiffuseAndSpecular(System.Drawing.Color color)
        {
            ColorDiffuse = color;
        }
        public ObjectPartInfo findNearestPoint(Vec3 point, double maxDistance = double.MaxValue, FeatureLabel includeLabels = FeatureLabel.None, FeatureLabel excludeLabels = FeatureLabel.None)
        {
            return null;
        }
        public ObjectPartInfo findRayIntersection(Ray ray, double minDistance = 0, double maxDistance = double.MaxValue, FeatureLabel includeLabels = FeatureLabel.None, FeatureLabel excludeLabels = FeatureLabel.None)
        {
            return null;
        }
        public void InitMeshAcceleratorsForRays()
        {
        }
        public void ApplyTransformationToMesh()
        {
        }
        public void CopyIntoMesh(System.Collections.Generic.List<ViewerObject> objects)
        {
        }
        public void SetFeatureLabels(FeatureLabel clear, FeatureLabel set)
        {
        }
        public void RegionGrowingOfFeatureLabels(FeatureLabel label, int maxSteps, FeatureLabel stopAt, FeatureLabel ignore, double radius = double.MaxValue)
        {
        }
        public void ReducePointCloud(double distance)
        {
        }
        public void MeshSimplificationQuadricEdgeCollapse(double edgeLength, double quality, int maxIterations, bool preserveBorders)
        {
        }
        public Matrix4? GetMeshData_Matrix4(string key)
        {
            return null;
        }
        public void SetMeshData_Matrix4(string key, Matrix4? value)
        {
        }
        public ViewerObject()
        {
            ViewerObjectID = System.Threading.Interlocked.Increment(ref _nextViewerObjectID);
        }
        public ViewerObject(Viewer viewer) : this()
        {
            Viewer = viewer;
            if (viewer != null)
            {
                viewer.ViewerObjects.Add(this);
            }
        }
        // False-colour textures are engine work: nothing is coloured.
        public static void VisualizeDistancesWithFalseColorsInTexture(System.Collections.Generic.List<ViewerObject> from, System.Collections.Generic.List<ViewerObject> to, int textureRegion, double min, double max, double maxDistance, bool signed, int maxThreads, double p8, double p9, double p10, bool p11, bool p12 = false)
        {
        }
        public static void VisualizeAnglesToAxisWithFalseColorsInTexture(System.Collections.Generic.List<ViewerObject> objects, Vec3 axis, int textureRegion, double min, double max, int maxEdges, double normalRadius, bool p7, bool p8, bool p9)
        {
        }
        public Vec3 CalculateSmoothedNormal(DentalData.Vertex vertex, int maxEdges, double radius)
        {
            return Vec3.Zero;
        }
        public DentalData.Vertex GetVertexAt(int index)
        {
            return null;
        }
        public Vec3 GetVertexNormal(int index)
        {
            return Vec3.Zero;
        }
        public void SetMeshData_FromMesh(DentalData.ToothPart source, bool copyMatrix)
        {
        }
        // The undo backups of a mesh are engine data: the stand-in holds none.
        public bool IsMeshObject { get; set; } = true;
        // Mesh backup steps of the engine: only the step count, the current step and the step times are kept here.
        public bool Backup_TemporarilyDisabled { get; set; }
        public ulong LastChangedTimeInMs { get; set; }
        public int BackupCount => _backupStepTimes.Count;
        public int Backup_FindBackupID() => _backupCurrentStep;
        public int Backup_GetCount() => _backupStepTimes.Count;
        public ulong Backup_GetTimeOfCurrentStep() => Backup_GetTimeOfStep(_backupCurrentStep);
        public ulong Backup_GetTimeOfNextUndoStep() => Backup_GetTimeOfStep(_backupCurrentStep);
        public ulong Backup_GetTimeOfNextRedoStep() => Backup_GetTimeOfStep(_backupCurrentStep + 1);
        public void Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(DentalData.Config.AdditionalVertexDataFlags flags) { }
        public RetVal Backup_RestoreData(int id)
        {
            if (id < 0 || id >= _backupStepTimes.Count)
                return RetVal.INVALID_ARGUMENTS;
            _backupCurrentStep = id;
            return RetVal.NO_ERROR;
        }
        public ulong Backup_GetTimeOfStep(int id) => id >= 0 && id < _backupStepTimes.Count ? _backupStepTimes[id] : 0ul;
        public RetVal Backup_Undo(out bool successfulBackupStep)
        {
            successfulBackupStep = _backupCurrentStep > 0;
            if (successfulBackupStep)
                _backupCurrentStep--;
            return successfulBackupStep ? RetVal.NO_ERROR : RetVal.ERROR_NO_CHANGES_SINCE_LAST_BACKUP;
        }
        public RetVal Backup_Redo(out bool successfulBackupStep)
        {
            successfulBackupStep = _backupCurrentStep + 1 < _backupStepTimes.Count;
            if (successfulBackupStep)
                _backupCurrentStep++;
            return successfulBackupStep ? RetVal.NO_ERROR : RetVal.ERROR_NO_CHANGES_SINCE_LAST_BACKUP;
        }
        public void Backup_RemoveAll()
        {
            _backupStepTimes.Clear();
            _backupCurrentStep = -1;
        }
        public void Backup_RemoveAllAfterID(int id)
        {
            if (id + 1 < _backupStepTimes.Count)
                _backupStepTimes.RemoveRange(System.Math.Max(0, id + 1), _backupStepTimes.Count - System.Math.Max(0, id + 1));
            if (_backupCurrentStep >= _backupStepTimes.Count)
                _backupCurrentStep = _backupStepTimes.Count - 1;
        }
        public System.Collections.Generic.List<ViewerObject> ChildObjectsRecursiveInAnyViewer { get; } = new System.Collections.Generic.List<ViewerObject>();
        public ViewerObject CloneForSecondaryView(DentalConfig.ISecondarySceneViewControl view) { return null; }
        public void UpdateSecondaryViewClone(ViewerObject clone, DentalConfig.ISecondarySceneViewControl view, bool updateRenderMaterial, bool refreshVisualProperties) { }
        public System.Drawing.Color ColorEmissive { get; set; }
        public System.Drawing.Color ColorSpecular { get; set; }
        public double ColorShininess { get; set; }
        public void CopyMeshFrom(ViewerObject source) { }
        public void InitMeshAcceleratorsOfSameTypes(ViewerObject source) { }
        public void DebugVisualizeFeatureLabels(FeatureLabel red, FeatureLabel green, FeatureLabel blue) { }
        public void VisualizeFeatureLabels(FeatureLabel label) { }
        public DentalData.DrawStyle3D DrawStyle3D { get; set; }
        public bool FreeformDisableFreeformAutoBackup { get; set; }
        public int FreeformMovementGroupId { get; set; }
        public FeatureLabel FreeformStaticFeatureLabels { get; set; }
        [field: System.NonSerialized] public event DentalData.OnMouseDownObjectEvent OnMouseDownObject;
        [field: System.NonSerialized] public event DentalData.OnMouseMoveOverObjectEvent OnMouseMoveOverObject;
        public string RenderEffectName { get; set; }
        public System.Collections.Generic.List<string> RenderEffectPossibleNames { get; } = new System.Collections.Generic.List<string>();
        public RetVal SetRenderEffect(string name) { RenderEffectName = name; return RetVal.OK; }
        public ITexture SetCubeMapTexture(int textureID, bool enable, string[] fileNames) { return null; }
        public WeakReferenceT<ViewerObject> SharedPropertyReferenceObject { get; set; }
        public bool UseVertexColoring { get; set; }
        public System.Collections.Generic.Dictionary<string, object> RenderEffectParameters { get; } = new System.Collections.Generic.Dictionary<string, object>();
        public System.Collections.Generic.Dictionary<string, System.Tuple<object, object>> RenderEffectParameterRanges { get; } = new System.Collections.Generic.Dictionary<string, System.Tuple<object, object>>();
        private System.Collections.Generic.List<string> RenderEffectPropertyNamesOf<T>() { var l = new System.Collections.Generic.List<string>(); foreach (var kv in RenderEffectParameters) if (kv.Value is T) l.Add(kv.Key); return l; }
        public System.Collections.Generic.List<string> RenderEffectPropertyNames_Color => RenderEffectPropertyNamesOf<System.Drawing.Color>();
        public System.Collections.Generic.List<string> RenderEffectPropertyNames_Vec3 => RenderEffectPropertyNamesOf<Vec3>();
        public System.Collections.Generic.List<string> RenderEffectPropertyNames_Vec4 => RenderEffectPropertyNamesOf<Vec4>();
        public System.Collections.Generic.List<string> RenderEffectPropertyNames_Double => RenderEffectPropertyNamesOf<double>();
        public System.Collections.Generic.List<string> RenderEffectPropertyNames_Int => RenderEffectPropertyNamesOf<int>();
        public System.Collections.Generic.List<string> RenderEffectPropertyNames_String => RenderEffectPropertyNamesOf<string>();
        public System.Collections.Generic.List<string> RenderEffectPropertyNames_ColorList => RenderEffectPropertyNamesOf<System.Collections.Generic.List<System.Drawing.Color>>();
        public System.Collections.Generic.List<string> RenderEffectPropertyNames_DoubleList => RenderEffectPropertyNamesOf<System.Collections.Generic.List<double>>();
        private bool GetRenderEffectParameterOf<T>(string name, ref T value) { if (RenderEffectParameters.TryGetValue(name, out var v) && v is T t) { value = t; return true; } return false; }
        public bool GetRenderEffectParameter(string name, ref double value) { return GetRenderEffectParameterOf(name, ref value); }
        public bool GetRenderEffectParameter(string name, ref int value) { return GetRenderEffectParameterOf(name, ref value); }
        public bool GetRenderEffectParameter(string name, ref System.Drawing.Color value) { return GetRenderEffectParameterOf(name, ref value); }
        public bool GetRenderEffectParameter(string name, ref Vec3 value) { return GetRenderEffectParameterOf(name, ref value); }
        public bool GetRenderEffectParameter(string name, ref Vec4 value) { return GetRenderEffectParameterOf(name, ref value); }
        public bool GetRenderEffectParameter(string name, ref System.Collections.Generic.List<System.Drawing.Color> value) { return GetRenderEffectParameterOf(name, ref value); }
        public bool GetRenderEffectParameter(string name, ref System.Collections.Generic.List<double> value) { return GetRenderEffectParameterOf(name, ref value); }
        public string GetRenderEffectParameter(string name) { string s = null; GetRenderEffectParameterOf(name, ref s); return s; }
        public void GetRenderEffectParameterRange(string name, ref Vec3 min, ref Vec3 max) { if (RenderEffectParameterRanges.TryGetValue(name, out var r) && r.Item1 is Vec3 a && r.Item2 is Vec3 b) { min = a; max = b; } }
        public void GetRenderEffectParameterRange(string name, ref Vec4 min, ref Vec4 max) { if (RenderEffectParameterRanges.TryGetValue(name, out var r) && r.Item1 is Vec4 a && r.Item2 is Vec4 b) { min = a; max = b; } }
        public void SetRenderEffectParameter(string name, double value) { RenderEffectParameters[name] = value; }
        public void SetRenderEffectParameter(string name, int value) { RenderEffectParameters[name] = value; }
        public void SetRenderEffectParameter(string name, string value) { RenderEffectParameters[name] = value; }
        public void SetRenderEffectParameter(string name, System.Drawing.Color value) { RenderEffectParameters[name] = value; }
        public void SetRenderEffectParameter(string name, Vec3 value) { RenderEffectParameters[name] = value; }
        public void SetRenderEffectParameter(string name, Vec4 value) { RenderEffectParameters[name] = value; }
        public void SetRenderEffectParameter(string name, Matrix4 value) { RenderEffectParameters[name] = value; }
        public void SetRenderEffectParameter(string name, System.Collections.Generic.List<System.Drawing.Color> value) { RenderEffectParameters[name] = value; }
        public void SetRenderEffectParameter(string name, System.Collections.Generic.List<double> value) { RenderEffectParameters[name] = value; }
        public void SetRenderEffectParameterRange(string name, Vec3 min, Vec3 max) { RenderEffectParameterRanges[name] = System.Tuple.Create<object, object>(min, max); }
        public void SetRenderEffectParameterRange(string name, Vec4 min, Vec4 max) { RenderEffectParameterRanges[name] = System.Tuple.Create<object, object>(min, max); }
        public System.IDisposable GetRenderLock(int timeoutMs, bool b) { return new RenderEffectDisabledLock(this); }
        public RenderEffectDisabledLock GetRenderEffectDisabledLock(bool clearEffectOnAcquire) { return new RenderEffectDisabledLock(this); }
        public bool GetRenderEffectParameterRange(string name, ref int min, ref int max) { if (RenderEffectParameterRanges.TryGetValue(name, out var r) && r.Item1 is int a && r.Item2 is int b) { min = a; max = b; return true; } return false; }
        public bool GetRenderEffectParameterRange(string name, ref double min, ref double max) { if (RenderEffectParameterRanges.TryGetValue(name, out var r) && r.Item1 is double a && r.Item2 is double b) { min = a; max = b; return true; } return false; }
        public void ReapplyRenderEffect() { }
        public ViewerObject(Viewer viewer, string meshFileName) { Viewer = viewer; }
        private readonly System.Collections.Generic.List<ulong> _backupStepTimes = new System.Collections.Generic.List<ulong>();
        private int _backupCurrentStep = -1;
        private static ulong _backupClock;
        public static void Backup_StoreData_And_Synchronize(System.Collections.Generic.IEnumerable<ViewerObject> objects)
        {
            foreach (var o in objects)
                o.Backup_StoreData(true);
        }
        public void Backup_RemoveByID(int id)
        {
            if (id < 0 || id >= _backupStepTimes.Count)
                return;
            _backupStepTimes.RemoveAt(id);
            if (_backupCurrentStep >= id)
                _backupCurrentStep--;
        }
        public void Backup_SetTimeOfStep(int id, ulong time)
        {
            if (id >= 0 && id < _backupStepTimes.Count)
                _backupStepTimes[id] = time;
        }
        public void Backup_SetTimeOfCurrentStep(ulong time) => Backup_SetTimeOfStep(_backupCurrentStep, time);
        public DentalData.ViewerObjectChangeNumbers ViewerObjectChangeNumbers { get; set; }
        // Meta data of the object: what a caller stores is handed back.
        private System.Collections.Generic.Dictionary<string, object> _metaData = new System.Collections.Generic.Dictionary<string, object>();
        public System.Collections.Generic.Dictionary<string, object> GetMetaDataBackup() => new System.Collections.Generic.Dictionary<string, object>(_metaData);
        public void SetMetaDataFromBackup(System.Collections.Generic.Dictionary<string, object> metaData) { _metaData = new System.Collections.Generic.Dictionary<string, object>(metaData ?? new System.Collections.Generic.Dictionary<string, object>()); }
        public bool FlatShadingOnly { get; set; }
        public double FlatShadingOnlyParameter { get; set; }
        public double RenderDepthOffset { get; set; }
        public void SetTextureConfigurationFrom(ViewerObject other) { }
        public void SetRenderEffectFrom(ViewerObject other, bool alsoChildren) { }
        private static int _nextViewerObjectID;
        public double RenderDepthOffsetInWorldUnits { get; set; }
        public bool IsDisposedViewerObjectOrIsDisposalInProgress => IsDisposedViewerObject;
        // Textures are engine objects; this stand-in holds none.
        public int MaxTextures => 0;
        public Vec3 GetTextureCoord(int vertexIndex, int textureIndex) { return default(Vec3); }
        public bool HasVertexColoringLike2DTexture => false;
        public System.Drawing.Color GetVertexColor(int index) { return default(System.Drawing.Color); }

        // The mesh: vertex positions and triangle indices (three per triangle), with their counts.
        private Vec3[] _vertexPositions = new Vec3[0];
        private int[] _triangleIndices = new int[0];
        public bool IsMeshObjectShared => _sharedMeshOf != null;
        [System.NonSerialized]
        private ViewerObject _sharedMeshOf;
        public bool IsSharedMeshOf(ViewerObject other) { return other != null && ReferenceEquals(_sharedMeshOf, other) && ReferenceEquals(_vertexPositions, other._vertexPositions); }
        internal void ShareMeshOf(ViewerObject parent)
        {
            _sharedMeshOf = parent;
            _vertexPositions = parent._vertexPositions;
            _triangleIndices = parent._triangleIndices;
            VertexCount = parent.VertexCount;
            TriangleCount = parent.TriangleCount;
        }
        public Vec3[] GetVertexPositions() { return (Vec3[])_vertexPositions.Clone(); }
        public void SetMeshToEmptyNewMesh()
        {
            _sharedMeshOf = null;
            _vertexPositions = new Vec3[0];
            _triangleIndices = new int[0];
            VertexCount = 0;
            TriangleCount = 0;
        }
        // Mean of the vertex positions.
        public Vec3 GetCenter()
        {
            var sum = new Vec3(0, 0, 0);
            if (_vertexPositions.Length == 0)
            {
                return sum;
            }
            foreach (var v in _vertexPositions)
            {
                sum = sum + v;
            }
            return sum * (1.0 / _vertexPositions.Length);
        }
        // Sum of the triangle areas.
        public double CalculateTriangleArea()
        {
            double area = 0.0;
            for (int i = 0; i + 2 < _triangleIndices.Length; i += 3)
            {
                Vec3 a = _vertexPositions[_triangleIndices[i + 1]] - _vertexPositions[_triangleIndices[i]];
                Vec3 b = _vertexPositions[_triangleIndices[i + 2]] - _vertexPositions[_triangleIndices[i]];
                area += 0.5 * a.Cross(b).Length;
            }
            return area;
        }
        // Mesh algorithms of the engine: nothing is done and nothing is reported as freed.
        public void DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLog() { }
        public bool FreeformDestroyPassiveDeformationInformation(bool b) { return false; }
        public bool DestroyMeshAccelerators() { return false; }
        // Writing mesh files is engine work: the stand-in writes nothing and so reports no success.
        public RetVal SaveToFile(MeshFileFormat fmt, string fileName, Matrix4 transformationMatrix) { return RetVal.utilization_failed; }

        // Metadata stored with the mesh, keyed by name.
        protected readonly System.Collections.Generic.Dictionary<string, object> _meshData = new System.Collections.Generic.Dictionary<string, object>();
        protected void CopyMeshDataFrom(ViewerObject other)
        {
            _meshData.Clear();
            foreach (var kv in other._meshData)
            {
                _meshData[kv.Key] = kv.Value;
            }
        }
        public System.Collections.Generic.Dictionary<string, string> GetMeshDataAsStrings()
        {
            var d = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var kv in _meshData)
            {
                d[kv.Key] = System.Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return d;
        }

        // Child objects.
        private System.Collections.Generic.List<ViewerObject> _childObjects = new System.Collections.Generic.List<ViewerObject>();
        public System.Collections.Generic.List<ViewerObject> ChildObjects => _childObjects;
        public void ChildObjectAdd(ViewerObject child, bool keepWorldPosition)
        {
            child.ChildObjectParent = this;
            if (!_childObjects.Contains(child))
            {
                _childObjects.Add(child);
            }
        }
        public void ChildObjectRemoveFromParent()
        {
            ChildObjectParent?.ChildObjectRemove(this);
        }
        public void AttachViewerObject(ViewerObject child)
        {
            ChildObjectAdd(child, true);
        }
        public System.Collections.Generic.List<ViewerObject> ChildObjectParentsRecursive
        {
            get
            {
                var parents = new System.Collections.Generic.List<ViewerObject>();
                for (var p = ChildObjectParent; p != null; p = p.ChildObjectParent)
                {
                    parents.Add(p);
                }
                return parents;
            }
        }

        [field: System.NonSerialized]
        public event System.Action<ViewerObject> OnRemoveObjectFromViewer;
        [field: System.NonSerialized]
        public event System.Action<ViewerObject> OnObject3DReferenceChanged;
        [field: System.NonSerialized]
        public event System.Action<ViewerObject> OnOpacityChanged;
        public System.Collections.Generic.List<ViewerObject> AttachedViewerObjects { get; } = new System.Collections.Generic.List<ViewerObject>();
        public void DeattachViewerObject(ViewerObject child) { AttachedViewerObjects.Remove(child); }
        // Engine work (mesh copy): no mesh here.
        public void SetMeshFrom(ViewerObject other) { }
        // Engine work (nearest mesh point): no mesh here, so no point is found.
        public ObjectPartInfo findNearestPoint(Vec3 point)
        {
            return null;
        }
        public bool AlwaysDrawUnclipped { get; set; }
        public bool DontCreateContextMenuEntry { get; set; }
        public bool IgnoreOcclusionTransparencyDuringMouseCollision { get; set; }
        public bool IlluminationEnabled { get; set; }
        public bool Lighting { get; set; }
        public double MouseColliderDepthOffset { get; set; }
        public ViewerObjectType Type { get; set; }
        [field: System.NonSerialized] public event DentalData.OnMouseDownObjectEvent OnMouseEnterObject;
        [field: System.NonSerialized] public event DentalData.OnMouseDownObjectEvent OnMouseLeaveObject;
        // Engine work (volume meshes, distances to the mesh): no mesh here.
        public bool HasVolumeMeshAsObject3D() { return false; }
        public void UpdateIntersectionRectangleOfVolumeMeshObject(Matrix4 matrix) { }
        public double distanceTo(Vec3 point) { return double.NaN; }
        // Engine work (loading the mesh file): the file name is kept, no mesh is read.
        public ViewerObject(Viewer viewer, string fileName, bool flag1, bool flag2) { Viewer = viewer; FileName = fileName; }
        public void SetMeshFrom(ViewerObject other, bool flag1, bool flag2) { }
        public OBox3 GetBoundingBoxO_XY(Vec3 axisZ) { return new OBox3(); }
        public string GetMeshData_String(string key) { return null; }
    }
}
