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
        // Mesh backup steps of the engine: only the step count, the current step and the step times are kept here.
        private readonly System.Collections.Generic.List<ulong> _backupStepTimes = new System.Collections.Generic.List<ulong>();
        private int _backupCurrentStep = -1;
        private static ulong _backupClock;
        public bool Backup_TemporarilyDisabled { get; set; }
        public int BackupCount => _backupStepTimes.Count;
        public int Backup_GetCount() => _backupStepTimes.Count;
        public int Backup_FindBackupID() => _backupCurrentStep;
        public static void Backup_StoreData_And_Synchronize(System.Collections.Generic.IEnumerable<ViewerObject> objects)
        {
            foreach (var o in objects)
                o.Backup_StoreData(true);
        }
        public RetVal Backup_RestoreData(int id)
        {
            if (id < 0 || id >= _backupStepTimes.Count)
                return RetVal.INVALID_ARGUMENTS;
            _backupCurrentStep = id;
            return RetVal.NO_ERROR;
        }
        public void Backup_RemoveAllAfterID(int id)
        {
            if (id + 1 < _backupStepTimes.Count)
                _backupStepTimes.RemoveRange(System.Math.Max(0, id + 1), _backupStepTimes.Count - System.Math.Max(0, id + 1));
            if (_backupCurrentStep >= _backupStepTimes.Count)
                _backupCurrentStep = _backupStepTimes.Count - 1;
        }
        public void Backup_RemoveByID(int id)
        {
            if (id < 0 || id >= _backupStepTimes.Count)
                return;
            _backupStepTimes.RemoveAt(id);
            if (_backupCurrentStep >= id)
                _backupCurrentStep--;
        }
        public void Backup_RemoveAll()
        {
            _backupStepTimes.Clear();
            _backupCurrentStep = -1;
        }
        public ulong Backup_GetTimeOfStep(int id) => id >= 0 && id < _backupStepTimes.Count ? _backupStepTimes[id] : 0ul;
        public void Backup_SetTimeOfStep(int id, ulong time)
        {
            if (id >= 0 && id < _backupStepTimes.Count)
                _backupStepTimes[id] = time;
        }
        public ulong Backup_GetTimeOfCurrentStep() => Backup_GetTimeOfStep(_backupCurrentStep);
        public void Backup_SetTimeOfCurrentStep(ulong time) => Backup_SetTimeOfStep(_backupCurrentStep, time);
        public ulong Backup_GetTimeOfNextUndoStep() => Backup_GetTimeOfStep(_backupCurrentStep);
        public ulong Backup_GetTimeOfNextRedoStep() => Backup_GetTimeOfStep(_backupCurrentStep + 1);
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
        public void Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing(DentalData.Config.AdditionalVertexDataFlags flags) { }
        public ulong LastChangedTimeInMs { get; set; }
        public bool IsMeshObject { get; set; }
        public DentalData.ViewerObjectChangeNumbers ViewerObjectChangeNumbers { get; set; }
        // Meta data of the object: what a caller stores is handed back.
        private System.Collections.Generic.Dictionary<string, object> _metaData = new System.Collections.Generic.Dictionary<string, object>();
        public System.Collections.Generic.Dictionary<string, object> GetMetaDataBackup() => new System.Collections.Generic.Dictionary<string, object>(_metaData);
        public void SetMetaDataFromBackup(System.Collections.Generic.Dictionary<string, object> metaData) { _metaData = new System.Collections.Generic.Dictionary<string, object>(metaData ?? new System.Collections.Generic.Dictionary<string, object>()); }
        public ViewerObject() { }
        public bool UseVertexColoring { get; set; }
        public bool FlatShadingOnly { get; set; }
        public double FlatShadingOnlyParameter { get; set; }
        public object RenderMaterial { get; set; }
        public double RenderDepthOffset { get; set; }
        /// <summary>Mesh copy of the engine: nothing to copy in the stand-in.</summary>
        public void CopyMeshFrom(ViewerObject other) { }
        public void SetTextureConfigurationFrom(ViewerObject other) { }
        public void SetRenderEffectFrom(ViewerObject other, bool alsoChildren) { }
        public ViewerObject(Viewer viewer) { Viewer = viewer; }
        public void SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(ViewerObject other) { }
    }
}
