// Stand-in for the host program's DentalBaseDotNet.ViewerObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    // A data holder: it keeps its mesh, matrices, metadata and display properties and hands them back;
    // drawing and mesh algorithms of the engine are not done here.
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
        public int TriangleCount { get; set; }
        public int VertexCount { get; set; }
        public string VisibilityGroupName { get; set; }
        public bool Visible_Consider_AutoHide_And_DrawStyle { get { return Visible; } }
        public string Name { get; set; }
        public string NameShort { get; set; }
        public bool FreeformingAllowed { get; set; }
        public virtual void Refresh(bool vertices, bool normals, bool colors, bool textures) { }
        public virtual RetVal Backup_StoreData(bool synchronize) { return RetVal.ERROR_NO_CHANGES_SINCE_LAST_BACKUP; }
        public bool? IsFreeformingDisallowedGrayOutEnabled { get; set; }
        public virtual void updateIlluminationColorToObject3d() { }
        public Matrix4 MatrixToWorld { get; set; }

        public bool Wireframe { get; set; }
        public Matrix4 MatrixFromWorld => MatrixToWorld.Inverse();
        public bool IsAddedToViewer { get; set; }
        public OBox3 BoundingBoxO { get; set; }
        public ViewerObject ChildObjectParent { get; set; }
        public void ChildObjectRemove(ViewerObject child) { if (child != null && child.ChildObjectParent == this) child.ChildObjectParent = null; _childObjects.Remove(child); }
        // Moves the mesh: a data holder keeps the new placement in MatrixToWorld.
        public void ApplyTransformationToMeshRelative(Matrix4 m) { MatrixToWorld = m * MatrixToWorld; }
        // Engine work (the mesh itself): plain stand-in.
        public void SetMeshToPointCloud(System.Collections.Generic.IEnumerable<Vec3> points) { }
        // Engine work (writing the mesh): plain stand-in that writes nothing and reports failure.
        public bool SaveToFile(MeshFileFormat format, string fileName) { return false; }
        // Engine work (bounding box of the mesh): no mesh here, so the box stays empty.
        public OBox3 GetBoundingBoxO_XY(Vec3 axisZ, Vec3 axisX) { return new OBox3(); }
        private static int _nextViewerObjectID;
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
        public int ViewerObjectID { get; set; }
        public System.Drawing.Color ColorDiffuse { get; set; }
        public double LineThickness { get; set; }
        public double RenderDepthOffset { get; set; }
        public double RenderDepthOffsetInWorldUnits { get; set; }
        public bool UseVertexColoring { get; set; }
        public bool FlatShadingOnly { get; set; }
        public double FlatShadingOnlyParameter { get; set; }
        public RenderMaterial RenderMaterial { get; set; }
        public bool SerializationDisabled { get; set; }
        public bool IsDisposedViewerObjectOrIsDisposalInProgress => IsDisposedViewerObject;
        public string RenderEffectName { get; set; }
        public void SetRenderEffect(string renderEffectName) { RenderEffectName = renderEffectName; }
        public void SetRenderEffectFrom(ViewerObject other, bool includeParameters) { RenderEffectName = other.RenderEffectName; }
        // Textures are engine objects; this stand-in holds none.
        public int MaxTextures => 0;
        public ITexture GetTexture(int index) { return null; }
        public void SetTextureConfigurationFrom(ViewerObject other) { }
        public Vec3 GetTextureCoord(int vertexIndex, int textureIndex) { return default(Vec3); }
        public bool HasVertexColoringLike2DTexture => false;
        public System.Drawing.Color GetVertexColor(int index) { return default(System.Drawing.Color); }

        // The mesh: vertex positions and triangle indices (three per triangle), with their counts.
        private Vec3[] _vertexPositions = new Vec3[0];
        private int[] _triangleIndices = new int[0];
        public bool IsMeshObject { get; set; } = true;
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
        public void CopyMeshFrom(ViewerObject other)
        {
            _sharedMeshOf = null;
            _vertexPositions = (Vec3[])other._vertexPositions.Clone();
            _triangleIndices = (int[])other._triangleIndices.Clone();
            VertexCount = other.VertexCount;
            TriangleCount = other.TriangleCount;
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
        public event DentalConfig.OnMeshChangedEvent OnMeshChanged;
        [field: System.NonSerialized]
        public event System.Action<ViewerObject> OnObject3DReferenceChanged;
        [field: System.NonSerialized]
        public event DentalData.OnVisibilityChangedEvent OnVisibilityChanged;
        [field: System.NonSerialized]
        public event System.Action<ViewerObject> OnOpacityChanged;
        public void SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(ViewerObject other) { }
    }
}
