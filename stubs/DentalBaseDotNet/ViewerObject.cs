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
        public System.Collections.Generic.List<ViewerObject> AttachedViewerObjects { get; } = new System.Collections.Generic.List<ViewerObject>();
        public void AttachViewerObject(ViewerObject child) { if (!AttachedViewerObjects.Contains(child)) AttachedViewerObjects.Add(child); }
        public void DeattachViewerObject(ViewerObject child) { AttachedViewerObjects.Remove(child); }
        public void ChildObjectAdd(ViewerObject child, bool keepWorldPosition) { AttachViewerObject(child); }
        public System.Drawing.Color ColorAmbient { get; set; }
        public System.Drawing.Color ColorDiffuse { get; set; }
        public System.Drawing.Color ColorSpecular { get; set; }
        // Engine work (mesh copy): no mesh here.
        public void CopyMeshFrom(ViewerObject other) { }
        public void SetMeshFrom(ViewerObject other) { }
        public int FreeformMovementGroupId { get; set; }
        // Engine work (mesh centre): no mesh here, so the centre is the object's location.
        public Vec3 GetCenter() { return Location; }
        public double LineThickness { get; set; }
        public Vec3 Location { get; set; }
        public event DentalData.OnMouseDownObjectEvent OnMouseDownObject;
        public event DentalData.OnMouseMoveOverObjectEvent OnMouseMoveOverObject;
        public double RenderDepthOffset { get; set; }
        public double RenderDepthOffsetInWorldUnits { get; set; }
        public bool SerializationDisabled { get; set; }
        public void SetColorDiffuseAndSpecular(System.Drawing.Color color)
        {
            ColorDiffuse = color;
        }
        public string RenderEffectName { get; set; }
        public void SetRenderEffect(string renderEffectName) { RenderEffectName = renderEffectName; }
        public System.Collections.Generic.Dictionary<string, object> RenderEffectParameters { get; } = new System.Collections.Generic.Dictionary<string, object>();
        public void SetRenderEffectParameter(string name, object value) { RenderEffectParameters[name] = value; }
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
        public bool FlatShadingOnly { get; set; }
        public ViewerObjectType Type { get; set; }
        public event DentalData.OnMouseDownObjectEvent OnMouseEnterObject;
        public event DentalData.OnMouseDownObjectEvent OnMouseLeaveObject;
        // Engine work (volume meshes, distances to the mesh): no mesh here.
        public bool HasVolumeMeshAsObject3D() { return false; }
        public void UpdateIntersectionRectangleOfVolumeMeshObject(Matrix4 matrix) { }
        public double distanceTo(Vec3 point) { return double.NaN; }
        public ViewerObject() { }
        public ViewerObject(Viewer viewer) { Viewer = viewer; }
        // Engine work (loading the mesh file): the file name is kept, no mesh is read.
        public ViewerObject(Viewer viewer, string fileName, bool flag1, bool flag2) { Viewer = viewer; FileName = fileName; }
        public void SetMeshFrom(ViewerObject other, bool flag1, bool flag2) { }
        public OBox3 GetBoundingBoxO_XY(Vec3 axisZ) { return new OBox3(); }
    }
}
