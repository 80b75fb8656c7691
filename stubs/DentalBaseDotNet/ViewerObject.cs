// Stand-in for the host program's DentalBaseDotNet.ViewerObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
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
        public virtual RetVal Backup_StoreData(bool synchronize) { return RetVal.ERROR_NO_CHANGES_SINCE_LAST_BACKUP; }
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
        public void ChildObjectRemove(ViewerObject child) { if (child != null && child.ChildObjectParent == this) child.ChildObjectParent = null; }
        // Moves the mesh: a data holder keeps the new placement in MatrixToWorld.
        public void ApplyTransformationToMeshRelative(Matrix4 m) { MatrixToWorld = m * MatrixToWorld; }
        // Engine work (the mesh itself): plain stand-in.
        public void SetMeshToPointCloud(System.Collections.Generic.IEnumerable<Vec3> points) { }
        // Engine work (writing the mesh): plain stand-in that writes nothing and reports failure.
        public bool SaveToFile(MeshFileFormat format, string fileName) { return false; }
        // Engine work (bounding box of the mesh): no mesh here, so the box stays empty.
        public OBox3 GetBoundingBoxO_XY(Vec3 axisZ, Vec3 axisX) { return new OBox3(); }
        public void SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(ViewerObject other) { }
        public static class TextureRegion
        {
            public const int FIRST_USER = 16;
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
        public event DentalConfig.OnMeshChangedEvent OnMeshChanged;
        public event DentalData.OnVisibilityChangedEvent OnVisibilityChanged;
        public event DentalData.OnRenderEffectChangedEventHandler OnRenderEffectChanged;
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
        }
        public ViewerObject(Viewer viewer)
        {
            Viewer = viewer;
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
        public bool IsMeshObject => false;
        public bool Backup_TemporarilyDisabled { get; set; }
        public ulong LastChangedTimeInMs { get; set; }
        public int BackupCount => 0;
        public int Backup_FindBackupID()
        {
            return -1;
        }
        public int Backup_GetCount()
        {
            return 0;
        }
        public ulong Backup_GetTimeOfCurrentStep()
        {
            return 0;
        }
        public ulong Backup_GetTimeOfNextUndoStep()
        {
            return 0;
        }
        public ulong Backup_GetTimeOfNextRedoStep()
        {
            return 0;
        }
        public ulong Backup_GetTimeOfStep(int step)
        {
            return 0;
        }
        public void Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(DentalData.Config.AdditionalVertexDataFlags flags)
        {
        }
        public RetVal Backup_Undo(out bool changed)
        {
            changed = false;
            return RetVal.ERROR_NO_CHANGES_SINCE_LAST_BACKUP;
        }
        public RetVal Backup_Redo(out bool changed)
        {
            changed = false;
            return RetVal.ERROR_NO_CHANGES_SINCE_LAST_BACKUP;
        }
        public void Backup_RemoveAll()
        {
        }
        public void Backup_RemoveAllAfterID(int id)
        {
        }
        public void Backup_RestoreData(int id)
        {
        }
    }
}
