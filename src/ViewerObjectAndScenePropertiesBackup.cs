/*
 * Snapshots properties of viewer objects and of a viewer's freeform scene settings so that they
 * can be put back later. Restore puts back one object, and Restore() or Dispose put back
 * everything, so a using block restores them on exit. Snapshots are taken when the backup is
 * constructed with a viewer or an object list, or later through Backup. Every value is captured,
 * and the BackupType given at construction decides which ones are written back. Objects and the
 * viewer are held through weak references, and entries whose target was collected are skipped.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib {
    public class ViewerObjectAndScenePropertiesBackup : IDisposable {
        /// <summary>
        /// Holds one object's freeforming flag, opacity, visibility and mouse collider state; a
        /// null or disposed object leaves all fields at their defaults.
        /// </summary>
        class ViewerObjectPropertiesBackup {
            private bool _freeformingAllowed;
            private double _opacity;
            private bool _visible;
            private MouseColliderState _mouseColliderState;
            public ViewerObjectPropertiesBackup(ViewerObject tp) {
                if (tp == null || tp.IsDisposedViewerObject) return;
                _freeformingAllowed = tp.FreeformingAllowed;
                _opacity = tp.Opacity;
                _visible=tp.Visible;
                _mouseColliderState=tp.IsMouseCollider;
            }

            public void RecoverProperties(ViewerObject tp, BackupType backupType) {
                if (tp == null || tp.IsDisposedViewerObject) return;
                // Each property is written back only when its flag is fully set in backupType:
                // Opacity alone restores opacity and leaves visibility as it currently is.
                if ((backupType & BackupType.FreeformingAllowed) == BackupType.FreeformingAllowed)
                    tp.FreeformingAllowed = _freeformingAllowed;
                if ((backupType & BackupType.Opacity) == BackupType.Opacity)
                    tp.Opacity = _opacity;
                if ((backupType & BackupType.Visible) == BackupType.Visible)
                    tp.Visible = _visible;
                if ((backupType & BackupType.IsMouseCollider) == BackupType.IsMouseCollider)
                    tp.IsMouseCollider = _mouseColliderState;
            }
        }
        /// <summary>
        /// Holds the viewer's freeform settings and freeform buttons; a null viewer leaves the weak
        /// reference null, and recovery then does nothing.
        /// </summary>
        class ScenePropertiesBackup {
            private FreeformSettings _freeformSettings;
            private ViewerMouseButtons _viewerMouseButtons;
            private WeakReference<Viewer> _viewerRef;

            public ScenePropertiesBackup(Viewer viewer) {
                if(viewer==null) return;
                _freeformSettings = viewer.FreeformSettings;
                _viewerMouseButtons = viewer.FreeformButtons;
                _viewerRef = new WeakReference<Viewer>(viewer);
            }

            public void RecoverProperties(BackupType backupType) {
                Viewer v=null;
                // If the viewer has been collected, TryGetTarget fails and no scene property is
                // written.
                if (_viewerRef != null && _viewerRef.TryGetTarget(out v)) {
                    if ((backupType & BackupType.FreeformSettings) == BackupType.FreeformSettings)
                        v.FreeformSettings = _freeformSettings;
                    if ((backupType & BackupType.FreeformButtons) == BackupType.FreeformButtons)
                        v.FreeformButtons = _viewerMouseButtons;
                }
            }
        }

        /// <summary>
        /// Ordered object snapshots keyed by weak reference; the list is created on the first
        /// Backup and searched linearly by FindBackup.
        /// </summary>
        private List<KeyValuePair<WeakReference<ViewerObject>, ViewerObjectPropertiesBackup>>? _meshOriginalData;
        private ScenePropertiesBackup? _sceneOriginalData;

        /// <summary>
        /// Fixed at construction and applied to both object recovery and scene recovery.
        /// </summary>
        private BackupType _backupType;
        /// <summary>
        /// Saves nothing yet; objects can be added later through Backup.
        /// </summary>
        public ViewerObjectAndScenePropertiesBackup(BackupType backupType=BackupType.All) {
            _backupType = backupType;
        }

        /// <summary>
        /// The null cast selects the ViewerObject-list constructor, because a bare null would fit
        /// both list overloads.
        /// </summary>
        public ViewerObjectAndScenePropertiesBackup(Viewer viewer, BackupType backupType = BackupType.All) : this(viewer, (List<ViewerObject>?)null, backupType) {
        }
        public ViewerObjectAndScenePropertiesBackup(List<ToothPart> partsToModifiy, BackupType backupType = BackupType.All) : this((Viewer?)null, partsToModifiy, backupType) {
        }
        public ViewerObjectAndScenePropertiesBackup(List<ViewerObject> partsToModifiy, BackupType backupType = BackupType.All) : this((Viewer?)null,partsToModifiy,backupType) {
        }

        public ViewerObjectAndScenePropertiesBackup(Viewer? viewer, List<ToothPart>? partsToModifiy, BackupType backupType = BackupType.All) : this(backupType) {
            SaveOriginalData(viewer, partsToModifiy);
        }
        public ViewerObjectAndScenePropertiesBackup(Viewer? viewer, List<ViewerObject>? partsToModifiy, BackupType backupType = BackupType.All) : this(backupType) {
            SaveOriginalData(viewer, partsToModifiy);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Restores every snapshot and then empties the object list, so object snapshots are not
        /// applied again.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            RecoverOriginalData();
            if (_meshOriginalData != null)
                _meshOriginalData.Clear();
        }



        public void Backup(ToothPart? partToModifiy, bool overwrite = true) {
            Backup((ViewerObject?)partToModifiy, overwrite);
        }
        /// <summary>
        /// A null or disposed object is ignored.
        /// </summary>
        public void Backup(ViewerObject? partToModifiy, bool overwrite = true) {
            if (partToModifiy == null || partToModifiy.IsDisposedViewerObject) return;
            if (_meshOriginalData == null) _meshOriginalData = new List<KeyValuePair<WeakReference<ViewerObject>, ViewerObjectPropertiesBackup>>();
            // With overwrite, an older snapshot of the same object is dropped first. When none
            // exists, FindBackup returns an empty pair that matches no entry, so Remove changes
            // nothing. Without overwrite, a second entry is added after the first.
            if (overwrite) {
                var r=FindBackup(partToModifiy);
                _meshOriginalData.Remove(r);
            }
            _meshOriginalData.Add(new KeyValuePair<WeakReference<ViewerObject>, ViewerObjectPropertiesBackup>(new WeakReference<ViewerObject>(partToModifiy), new ViewerObjectPropertiesBackup(partToModifiy)));          
        }
        public void Restore(ToothPart? partToModifiy) {
            Restore((ViewerObject?)partToModifiy);
        }

        public void Restore(ViewerObject? partToModifiy) {
            // Applies and then removes the object's own snapshot, so a later Restore() or Dispose
            // no longer touches it; if there is no snapshot, the call does nothing.
            if (partToModifiy == null || partToModifiy.IsDisposedViewerObject || _meshOriginalData == null) return;
            var m = FindBackup(partToModifiy);
            if (m.Value != null)
            {
                m.Value.RecoverProperties(partToModifiy, _backupType);
                _meshOriginalData.Remove(m);
            }
        }
        /// <summary>
        /// Applies all snapshots but keeps them, so Dispose applies them once more.
        /// </summary>
        public void Restore()
        {
            RecoverOriginalData();
        }

        /// <summary>
        /// Compares each live target by reference in list order and returns the first match, or a
        /// pair of nulls whose null Value callers test.
        /// </summary>
        private KeyValuePair<WeakReference<ViewerObject>, ViewerObjectPropertiesBackup> FindBackup(ViewerObject partToModifiy) {
            if (_meshOriginalData == null) return new KeyValuePair<WeakReference<ViewerObject>, ViewerObjectPropertiesBackup>(null, null);
            foreach(var fpair in _meshOriginalData) {
                ViewerObject? vo=null;
                if((fpair.Key.TryGetTarget(out vo)) && partToModifiy == vo) {
                    return fpair;
                }
            }
            return new KeyValuePair<WeakReference<ViewerObject>, ViewerObjectPropertiesBackup>(null, null);
        }

        private void SaveOriginalData(Viewer? viewer, List<ToothPart>? partsToModifiy, bool overwrite=false) {
            // Cast copies the tooth parts into a new list of ViewerObject.
            SaveOriginalData(viewer,partsToModifiy?.Cast<ViewerObject>().ToList(),overwrite);
        }
        /// <summary>
        /// Reached only from constructors with overwrite false, so an object listed twice gets one
        /// entry per occurrence; a viewer replaces any earlier scene snapshot.
        /// </summary>
        private void SaveOriginalData(Viewer? viewer, List<ViewerObject>? partsToModifiy,bool overwrite=false) {
            if (viewer != null)
                _sceneOriginalData =new ScenePropertiesBackup(viewer);
            if (partsToModifiy != null) {
                foreach (var item in partsToModifiy) {
                    Backup(item, overwrite);
                }
            }
        }

        private void RecoverOriginalData() {
            if (_meshOriginalData != null) {
                foreach (var fpair in _meshOriginalData) {
                    ViewerObject? vo=null;
                    // Entries are applied in list order, skipping any whose object was collected;
                    // the scene snapshot is applied after all objects.
                    if((fpair.Key != null) && (fpair.Value != null) && fpair.Key.TryGetTarget(out vo)) 
                        fpair.Value.RecoverProperties(vo, _backupType);
                }
            }
            if (_sceneOriginalData != null)
                _sceneOriginalData.RecoverProperties(_backupType);
        }
    }
}
