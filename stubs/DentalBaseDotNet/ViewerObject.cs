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
        public ViewerObject() { }
        public System.Collections.Generic.List<ViewerObject> ChildObjectsRecursiveInAnyViewer { get; } = new System.Collections.Generic.List<ViewerObject>();
        public ViewerObject CloneForSecondaryView(DentalConfig.ISecondarySceneViewControl view) { return null; }
        public void UpdateSecondaryViewClone(ViewerObject clone, DentalConfig.ISecondarySceneViewControl view, bool updateRenderMaterial, bool refreshVisualProperties) { }
        public System.Drawing.Color ColorAmbient { get; set; }
        public System.Drawing.Color ColorDiffuse { get; set; }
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
        public Vec3 Location => MatrixToWorld * Vec3.Zero;
        public event DentalData.OnMouseDownObjectEvent OnMouseDownObject;
        public event DentalData.OnMouseMoveOverObjectEvent OnMouseMoveOverObject;
        public string RenderEffectName { get; set; }
        public System.Collections.Generic.List<string> RenderEffectPossibleNames { get; } = new System.Collections.Generic.List<string>();
        public RetVal SetRenderEffect(string name) { RenderEffectName = name; return RetVal.OK; }
        public RenderMaterial RenderMaterial { get; set; }
        public bool SerializationDisabled { get; set; }
        public ITexture SetCubeMapTexture(int textureID, bool enable, string[] fileNames) { return null; }
        public WeakReferenceT<ViewerObject> SharedPropertyReferenceObject { get; set; }
        public bool UseVertexColoring { get; set; }
        public int ViewerObjectID { get; set; }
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
        public bool IsMeshObject { get; set; } = true;
        public ViewerObject(Viewer viewer, string meshFileName) { Viewer = viewer; }
        public void SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(ViewerObject other) { }
    }
}
