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
        private Viewer _viewer;
        public Viewer Viewer { get { return _viewer; } set { _viewer = value; } }
        public int ViewerObjectID { get; set; }
        public string Name { get; set; }
        public string NameShort { get; set; }
        public bool Visible { get; set; } = true;
        public double Opacity { get; set; } = 1.0;
        public System.Drawing.Color ColorDiffuse { get; set; }
        public double LineThickness { get; set; }
        public double RenderDepthOffset { get; set; }
        public double RenderDepthOffsetInWorldUnits { get; set; }
        public bool UseVertexColoring { get; set; }
        public bool FlatShadingOnly { get; set; }
        public double FlatShadingOnlyParameter { get; set; }
        public RenderMaterial RenderMaterial { get; set; }
        public bool SerializationDisabled { get; set; }
        public MouseColliderState IsMouseCollider { get; set; }
        public DentalData.MouseColliderVisibilityHotkeyBehavior IsMouseColliderVisibilityHotkeyBehavior { get; set; }
        public bool IsFreeformingDisallowedGrayOutEnabled { get; set; }
        public bool IsAddedToViewer { get; set; }
        public bool IsDisposedViewerObject { get; private set; }
        public bool IsDisposedViewerObjectOrIsDisposalInProgress => IsDisposedViewerObject;
        public Matrix4 MatrixToWorld { get; set; } = Matrix4.Identity;
        public Matrix4 MatrixFromWorld => MatrixToWorld.Inverse();
        public string RenderEffectName { get; set; }
        public void SetRenderEffect(string renderEffectName) { RenderEffectName = renderEffectName; }
        public void SetRenderEffectFrom(ViewerObject other, bool includeParameters) { RenderEffectName = other.RenderEffectName; }
        // Textures are engine objects; this stand-in holds none.
        public int MaxTextures => 0;
        public ITexture GetTexture(int index) { return null; }
        public void SetTextureConfigurationFrom(ViewerObject other) { }
        public Vec3 GetTextureCoord(int vertexIndex, int textureIndex) { return default(Vec3); }
        public bool HasVertexColoringLike2DTexture => _vertexColors != null;
        public System.Drawing.Color GetVertexColor(int index) { return _vertexColors == null ? default(System.Drawing.Color) : _vertexColors[index]; }
        private System.Drawing.Color[] _vertexColors;

        // The mesh: vertex positions and triangle indices (three per triangle).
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
        }
        public int VertexCount => _vertexPositions.Length;
        public int TriangleCount => _triangleIndices.Length / 3;
        public Vec3[] GetVertexPositions() { return (Vec3[])_vertexPositions.Clone(); }
        public void SetMeshToEmptyNewMesh()
        {
            _sharedMeshOf = null;
            _vertexPositions = new Vec3[0];
            _triangleIndices = new int[0];
        }
        public void CopyMeshFrom(ViewerObject other)
        {
            _sharedMeshOf = null;
            _vertexPositions = (Vec3[])other._vertexPositions.Clone();
            _triangleIndices = (int[])other._triangleIndices.Clone();
            _vertexColors = (System.Drawing.Color[])other._vertexColors?.Clone();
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
                double cx = a.y * b.z - a.z * b.y;
                double cy = a.z * b.x - a.x * b.z;
                double cz = a.x * b.y - a.y * b.x;
                area += 0.5 * System.Math.Sqrt(cx * cx + cy * cy + cz * cz);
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
        private System.Collections.Generic.Dictionary<string, object> _meshData = new System.Collections.Generic.Dictionary<string, object>();
        protected object GetMeshDataValue(string key) { object v; return _meshData.TryGetValue(key, out v) ? v : null; }
        protected void SetMeshDataValue(string key, object value) { _meshData[key] = value; }
        protected void CopyMeshDataFrom(ViewerObject other) { _meshData = new System.Collections.Generic.Dictionary<string, object>(other._meshData); }
        public System.Collections.Generic.Dictionary<string, string> GetMeshDataAsStrings()
        {
            var d = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var kv in _meshData)
            {
                d[kv.Key] = System.Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return d;
        }

        // Parent and child objects.
        private ViewerObject _childObjectParent;
        public ViewerObject ChildObjectParent { get { return _childObjectParent; } }
        private System.Collections.Generic.List<ViewerObject> _childObjects = new System.Collections.Generic.List<ViewerObject>();
        public System.Collections.Generic.List<ViewerObject> ChildObjects => _childObjects;
        public void ChildObjectAdd(ViewerObject child, bool keepWorldPosition)
        {
            child._childObjectParent = this;
            if (!_childObjects.Contains(child))
            {
                _childObjects.Add(child);
            }
        }
        public void ChildObjectRemove(ViewerObject child)
        {
            if (_childObjects.Remove(child))
            {
                child._childObjectParent = null;
            }
        }
        public void ChildObjectRemoveFromParent()
        {
            _childObjectParent?.ChildObjectRemove(this);
        }
        public void AttachViewerObject(ViewerObject child)
        {
            ChildObjectAdd(child, true);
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
        public System.Collections.Generic.List<ViewerObject> ChildObjectParentsRecursive
        {
            get
            {
                var parents = new System.Collections.Generic.List<ViewerObject>();
                for (var p = _childObjectParent; p != null; p = p._childObjectParent)
                {
                    parents.Add(p);
                }
                return parents;
            }
        }
    }
}
