using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DentalHelperLib
{
    /// <summary>
    /// One undo snapshot of a ToothPart. It pins a mesh backup step of the part through its ID and
    /// time value and copies the part's other attributes. A reference count decides when Destroy
    /// really drops the part's backup steps.
    /// </summary>
    public class ToothPartBackup : IDisposable
    {
        //--------------------------------------------------------------------------
        //I changed this to match the ViewerObjectBackup-behaviour of the Viewer:
        //-In general, BackupSteps remove steps if backup was called after the step
        //-Not all changes to vertices/triangles are needed by the step-removal-code,
        // for example a color-change.
        //-To try and reduce the number of ToothPart that are not needed (replaced)
        // but retained without really changing anything,
        // I create a structure where we can tell when a color-change was the reason 
        // for increasing the backup count.
        private DentalData.ToothPartType m_OriginalType;
        private UInt64 m_MeshBackupIDTimeValue = 0;
        private ViewerObjectChangeNumbers m_pMeshCopy_NumbersOfOriginal;
        //Metadata that should be restored on Undo
        Dictionary<string, object> m_MetaData;
        //Backup some Jaw/Part-Attributes
        Matrix4 m_MatrixToWorldWithoutCurrentJawTransformation;
        Matrix4 m_CurrentJawTransformation;
        Matrix4 m_TiltProjectMatrix;
        List<DentalBaseDotNet.WeakReferenceT<ToothPart>> MergedPartSourceToothParts = null;
        Vec3 m_AxisMesial;
        Vec3 m_AxisOcclusal;
        private bool m_Visible = false;
        //For lookup in FindAndUndoOneBackupStep
        public ToothPart m_Part = null;
        //For checking state when comparing backups
        private bool m_PartWasDisposed = false;
        private int m_TriangleCount;
        private int m_VertexCount;
        Scene m_Scene = null;
        public ViewerObjectChangeNumbers m_ViewerObjectChangeNumbers;
        public InterlockedInteger m_ReferenceCount;
        /// <summary>
        /// Static, process-wide count of how many backups hold each part. Weak references let a
        /// collected part's entry be dropped on the next register or unregister pass. All access
        /// goes through a lock on this list.
        /// </summary>
        private static List<KeyValuePair<WeakReferenceT<ViewerObject>, int>> _ToothPartsInAnyBackups = new List<KeyValuePair<WeakReferenceT<ViewerObject>, int>>();
        public static void RegisterPartInBackup(ViewerObject part)
        {
            lock (_ToothPartsInAnyBackups)
            {
                bool found = false;
                for (int i = 0; i < _ToothPartsInAnyBackups.Count; i++)
                {
                    ViewerObject pKey = _ToothPartsInAnyBackups[i].Key.Target;
                    if (pKey == null)
                    {
                        _ToothPartsInAnyBackups.RemoveAt(i);
                        i--;
                        continue;
                    }
                    if (pKey == part)
                    {
                        found = true;
                        // KeyValuePair is immutable, so the entry is replaced with count + 1. The
                        // loop does not break here, so the remaining dead entries are still
                        // pruned.
                        _ToothPartsInAnyBackups[i] = new KeyValuePair<DentalBaseDotNet.WeakReferenceT<ViewerObject>, int>(new DentalBaseDotNet.WeakReferenceT<DentalBaseDotNet.ViewerObject>(part), _ToothPartsInAnyBackups[i].Value + 1);
                    }
                }
                if (!found)
                {
                    _ToothPartsInAnyBackups.Add(new KeyValuePair<DentalBaseDotNet.WeakReferenceT<ViewerObject>, int>(new DentalBaseDotNet.WeakReferenceT<DentalBaseDotNet.ViewerObject>(part), 1));
                }
            }
        }
        public static void UnregisterPartInBackup(ViewerObject part)
        {
            lock (_ToothPartsInAnyBackups)
            {
                for (int i = 0; i < _ToothPartsInAnyBackups.Count; i++)
                {
                    ViewerObject pKey = _ToothPartsInAnyBackups[i].Key.Target;
                    if (pKey == null)
                    {
                        _ToothPartsInAnyBackups.RemoveAt(i);
                        i--;
                        continue;
                    }                    
                    if (pKey == part)
                    {
                        _ToothPartsInAnyBackups[i] = new KeyValuePair<DentalBaseDotNet.WeakReferenceT<DentalBaseDotNet.ViewerObject>, int>(new DentalBaseDotNet.WeakReferenceT<DentalBaseDotNet.ViewerObject>(part), _ToothPartsInAnyBackups[i].Value - 1);
                        // Entries are removed once their count reaches zero, so IsInAnyBackup only
                        // reports parts that some backup still holds.
                        if (_ToothPartsInAnyBackups[i].Value <= 0)
                        {
                            _ToothPartsInAnyBackups.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
        }
        public static bool IsInAnyBackup(DentalBaseDotNet.ViewerObject part)
        {
            // Null is never registered, so it is answered without taking the lock.
            if(part == null)
                return false;

            lock (_ToothPartsInAnyBackups)
            {
                for (int i = 0; i < _ToothPartsInAnyBackups.Count; i++)
                {
                    ViewerObject pKey = _ToothPartsInAnyBackups[i].Key.Target;
                    if (pKey != null && pKey == part)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        //as reference
        List<DentalData.Tooth> m_Teeth = new List<DentalData.Tooth>();
        //this ID is stored in the DXMesh
        private int m_MeshBackupID = -1;
        private int m_MeshBackupIDBeforeCreation = -1;
        //store which process-method has been applied (copy from ToothPart steps)
        private Dictionary<string, int> m_ProcessorsApplied = new Dictionary<string, int>();

        private DentalData.JawSceneHistoryToken m_WasCreatedByEngineInformation = default;
        private string m_FileName;
        private DentalData.LibraryPartInfoNS.LibraryPartInfo m_LibraryPartInfo;
        //--------------------------------------------------------------------------
        //Backup constructor for ToothPart (keep in mind that this part is given to a backup and it should not be disposed because it should be able to Undo back to this step)
        public ToothPartBackup(ToothPart part)
        {
            // A null or disposed part leaves the backup with no part. Undo, trimming and the
            // change check then do nothing or report no change.
            if (part == null || part.IsDisposedViewerObject)
            {
                return;
            }
            m_ReferenceCount = 1;
            this.m_Part = part;
            RegisterPartInBackup(m_Part);
            this.m_Scene = part.Scene;

            this.m_Visible = part.Visible;
            this.m_OriginalType = part.PartType;
            this.m_WasCreatedByEngineInformation = part.WasCreatedByEngineInformation;

            // Matrix4.Zero stands for "no jaw". Undo's tilt branch skips zero matrices, so such a
            // backup always restores through the normal branch.
            this.m_TiltProjectMatrix = part.Jaw != null ? part.Jaw.TiltProjectMatrix : Matrix4.Zero;
            this.m_CurrentJawTransformation = part.CurrentJawTransformation;
            // The placement is kept relative to the jaw: MatrixToWorld = CurrentJawTransformation
            // * relative. If both are equal, identity is stored directly, which skips the inverse
            // and its rounding. Undo multiplies by the jaw transformation current at that time, so
            // jaw moves made after the backup are kept.
            if (m_CurrentJawTransformation.isEqual(part.MatrixToWorld))
            {
                this.m_MatrixToWorldWithoutCurrentJawTransformation = Matrix4.Identity;
            }
            else
            {
                this.m_MatrixToWorldWithoutCurrentJawTransformation = m_CurrentJawTransformation.Inverse() * part.MatrixToWorld;
            }
            this.m_AxisMesial = part.AxisMesial;
            this.m_MetaData = part.GetMetaDataBackup();
            this.m_AxisOcclusal = part.AxisOcclusal;

            this.m_Teeth.AddRange(part.Teeth);
            List<ToothPart> mergedPartSourceToothParts = part.MergedPartSourceToothParts;
            if (mergedPartSourceToothParts != null && mergedPartSourceToothParts.Count > 0)
            {
                MergedPartSourceToothParts = new List<WeakReferenceT<ToothPart>>();
                foreach (ToothPart partx in mergedPartSourceToothParts)
                {
                    MergedPartSourceToothParts.Add(new WeakReferenceT<ToothPart>(partx));
                }
            }

            //check that there is some backup state
            if (m_MeshBackupIDBeforeCreation < 0)
            {
                // The ID before storing is the last step that does not belong to this backup.
                // Destroy trims back to it.
                m_MeshBackupIDBeforeCreation = m_Part.Backup_FindBackupID();
             }

            //backup mesh, if not already backuped 
            m_Part.Backup_StoreData(true);            
            
            // Read after Backup_StoreData, so the counts match the stored mesh step that
            // DidPartChangeSinceBackup compares against.
            this.m_PartWasDisposed = m_Part.IsDisposedViewerObject;
            this.m_TriangleCount = m_Part.TriangleCount;
            this.m_VertexCount = m_Part.VertexCount;

            this.m_MeshBackupID = m_Part.Backup_FindBackupID();
            if (m_MeshBackupIDBeforeCreation < 0)
            {
                // If the part had no step before, the previous ID is assumed to be one less. For
                // example, a first stored step 0 gives -1, and Destroy then takes its remove-all
                // path.
                m_MeshBackupIDBeforeCreation = m_MeshBackupID - 1;
            }
            if (m_MeshBackupID >= 0)
            {
                // The step's time as of now. Undo resets the step's time back to this value if it
                // was raised later.
                this.m_MeshBackupIDTimeValue = m_Part.Backup_GetTimeOfStep(m_MeshBackupID);
            }
            this.m_pMeshCopy_NumbersOfOriginal = this.m_Part.ViewerObjectChangeNumbers;

            Dictionary<string, int> processorsApplied = part.ProcessorsUsed;
            foreach (string key in processorsApplied.Keys)
            {
                m_ProcessorsApplied.Add(key, processorsApplied[key]);
            }

            m_ViewerObjectChangeNumbers = part.ViewerObjectChangeNumbers;
            m_FileName = part.FileName;
            // A new instance is built so the backup does not share the part's LibraryPartInfo
            // object. Undo does the same in reverse.
            m_LibraryPartInfo = part.LibraryPartInfo != null ? new DentalData.LibraryPartInfoNS.LibraryPartInfo(part.LibraryPartInfo) : null;
        }

        //--------------------------------------------------------------------------
        ~ToothPartBackup()
        {
            if (m_Part != null && m_Part.Jaw != null) m_Part.Jaw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(this.Dispose));
            else this.Dispose();
        }
        //--------------------------------------------------------------------------
        public void Dispose()
        {
            this.Destroy();
        }
        //--------------------------------------------------------------------------
        //-The usual use case is that a process-method obtains a backup when its called.
        // If the process method fails, the mesh-data is removed in the normal fashion.
        // if the user chooses to undo the process-method after it succeeded, the mesh-data
        // is restored before this step and all later steps (including the failed step) are
        // removed.
        public void Backup_TrimAllAfterUndoAction()
        { 
            //if no part = nothing to do
            if (m_Part == null)
            {
                return;
            }
            //if part was disposed = nothing to do, it should match the state of the backup
            if (m_Part.IsDisposedViewerObject)
            {
                return;
            }
            if (m_MeshBackupID >= 0)
            {
                m_Part.Backup_RemoveAllAfterID(m_MeshBackupID);
            }
        }
        //--------------------------------------------------------------------------
        public void Undo(bool ignoreTiltProjectMatrixChanges)
        {
            // -> Its possible that the Part was removed without undo. This might cause the part to be disposed while the Backups still exist for when they are retored. 
            // At this point there is a problem with the scene. The only easy and safe way to fix it is to create a new part to replace the disposed one.
            if (m_Part == null)//no part
            {
                return;
            }
            if (m_Part.IsDisposedViewerObject)//disposed part
            {
                // Reported only once per process and only when CustomerID is 0. The replacement
                // part below is created in all cases.
                if (Viewer.CustomerID == 0 && !_Undo_showed_disposeErrrof)
                {
                    _Undo_showed_disposeErrrof = true;
                    Exception ex = new Exception("Dear developer: This branch should not happen in practice. During use of IProcessor Backup, backed-up parts should not be disposed. Instead, they should be reused with different content or at least kept alive. If its required by the processor shuffle parts between teeth, you might try to disable ForceDisposeOfUnusedPartsInsteadOfRegistering in the processor-specific IProcessorBackup (but use with care)");
                    ErrorReporting.HandleException(ex, false);
                }

                // The disposed part is unregistered and the new one registered, so the registry
                // count for this backup stays at one entry.
                UnregisterPartInBackup(m_Part);
                m_Part = new ToothPart(m_Scene);
                RegisterPartInBackup(m_Part);
            }

            Matrix4 pTiltProjectMatrix_before_copy;
            if (this.m_MeshBackupID >= 0)
            {
                //-Not all changes to vertices/triangles are needed by the step-removal-code
                // for example a color-change.
                //-To try and reduce the number of ToothPart that are not needed (replaced)
                // but retained without really changing anything,
                // I create a structure where we can tell when a color-change was the reason 
                // for increasing the backup count.
                if (m_Part.Backup_GetTimeOfStep(m_MeshBackupID) > m_MeshBackupIDTimeValue)
                {
                    // Changes that need no step removal may have raised the step's time. Resetting
                    // it makes the step look as it did when this backup was taken.
                    m_Part.Backup_SetTimeOfStep(m_MeshBackupID, m_MeshBackupIDTimeValue);
                }
                RetVal eReturn = m_Part.Backup_RestoreData(m_MeshBackupID);
                // ERROR_NO_CHANGES_SINCE_LAST_BACKUP counts as a successful restore.
                if (eReturn != RetVal.OK && eReturn != RetVal.ERROR_NO_CHANGES_SINCE_LAST_BACKUP)
                {
                    if (Viewer.CustomerID == 0)
                    {
                        Trace.Assert(false, "Dear developer: Why did ToothBackup-Undo fail?");
                    }
                }
                else
                {
                    // Only when the restored step is the current one is its time lowered back to
                    // the backup's value.
                    if (m_Part.Backup_FindBackupID() == m_MeshBackupID &&
                        m_Part.Backup_GetTimeOfCurrentStep() > this.m_MeshBackupIDTimeValue)
                    {
                        m_Part.Backup_SetTimeOfCurrentStep(this.m_MeshBackupIDTimeValue);
                    }
                }
                m_pMeshCopy_NumbersOfOriginal = m_Part.ViewerObjectChangeNumbers;
            }

            //backup which process-method has been applied
            m_Part.OverwriteProcessorUsed(m_ProcessorsApplied);

            //scene handling
            m_Part.WasCreatedByEngineInformation = this.m_WasCreatedByEngineInformation;

            //restore the rest of the tooth part
            m_Part.PartType = m_OriginalType;
            m_Part.Visible = m_Visible;

            m_Part.AxisMesial = m_AxisMesial;
            m_Part.AxisOcclusal = m_AxisOcclusal;

            //-------------------------------------------------------------------------
            //fill MergedPartSourceToothParts back up
            if (MergedPartSourceToothParts == null || MergedPartSourceToothParts.Count == 0)
            {
                // The list is cleared in both branches, so sources added after the backup are
                // dropped.
                m_Part.MergedPartSourceToothPartClear();
            }
            else
            {
                m_Part.MergedPartSourceToothPartClear();
                // Source parts that were collected since the backup are silently left out.
                foreach (WeakReferenceT<ToothPart> pWR in MergedPartSourceToothParts)
                {
                    ToothPart pPart = pWR.Target;
                    if (pPart != null)
                    {
                        m_Part.MergedPartSourceToothPartAdd(pPart);
                    }
                }
            }
            //-------------------------------------------------------------------------
            //lets rebuild teeth?
            foreach (Tooth pTooth in m_Teeth)
            {
                // The part is only re-added to the teeth it had at backup time. Teeth it joined
                // afterwards are not left by this loop.
                if (!pTooth.IsPart(m_Part))
                {
                    pTooth.AddPart(m_Part);
                }
            }

            //set back transformation (can change in the meantime) - apply the same relationship for the undo action
            //If the TiltProjectMatrix changed since the backup, only the relative transformation from the backup is applied, while the TiltProjectMatrix keeps its latest value.
            pTiltProjectMatrix_before_copy = m_Part.Jaw != null ? m_Part.Jaw.TiltProjectMatrix : Matrix4.Zero;
            // The tilt correction applies only if the setting is on, the caller allows it, and
            // both tilt matrices are non-zero, finite and not almost equal. The result is jaw *
            // relative * oldTilt⁻¹ * newTilt, so the latest tilt stays in effect.
            if (DentalData.Config.ApplicationSettings.ProcessorBackupIgnoreTiltProjectMatrixChangesEnabled &&
                false == ignoreTiltProjectMatrixChanges &&
                false == pTiltProjectMatrix_before_copy.isZero &&
                false == pTiltProjectMatrix_before_copy.isNaN_Or_Infinity &&
                false == m_TiltProjectMatrix.isZero &&
                false == m_TiltProjectMatrix.isNaN_Or_Infinity &&
                false == m_TiltProjectMatrix.isAlmostEqual(pTiltProjectMatrix_before_copy))
            {
                Trace.WriteLine("WARNING: Undo-Action will is called after TiltProjectMatrix was changed for part:" + m_Part?.ToString());
                ErrorReporting.AddSessionEvent("Warning: Undo-Action influenced by TiltProjectMatrix change for " + m_Part.Name);
                m_Part.MatrixToWorld = m_Part.CurrentJawTransformation * m_MatrixToWorldWithoutCurrentJawTransformation * m_TiltProjectMatrix.Inverse() * pTiltProjectMatrix_before_copy;
            }
            else
            {
                //"normal branch"
                m_Part.MatrixToWorld = m_Part.CurrentJawTransformation * m_MatrixToWorldWithoutCurrentJawTransformation;
            }
            m_Part.SetMetaDataFromBackup(m_MetaData);
            // Taken after the restore, so the stored numbers describe the post-undo state.
            m_ViewerObjectChangeNumbers = m_Part.ViewerObjectChangeNumbers;
            m_Part.FileName = this.m_FileName;
            m_Part.LibraryPartInfo = (m_LibraryPartInfo != null) ? new DentalData.LibraryPartInfoNS.LibraryPartInfo(m_LibraryPartInfo) : null;
        }
        //--------------------------------------------------------------------------
        private static bool _Undo_showed_disposeErrrof = false;
        public void UndoProcessorAppliedFlags()
        {
            if (m_Part == null || m_Part.IsDisposedViewerObject)
            {
                return;
            }
            m_Part.OverwriteProcessorUsed(m_ProcessorsApplied);
        }
        //--------------------------------------------------------------------------
        public void Destroy()
        {
            // Dispose and the finalizer both end here (the finalizer through a Dispose posted to
            // the jaw's dispatcher when the part has a jaw), and each call decrements once. The
            // steps are trimmed only when the count reaches zero or below. After that m_Part is
            // null, so later calls skip the trimming.
            this.m_ReferenceCount--;
            if (this.m_ReferenceCount <= 0)
            {
                if (m_Part != null && this.m_MeshBackupID >= 0)
                {
                    if (this.m_MeshBackupIDBeforeCreation >= 0)
                    {
                        // Removes every step after the one that existed before this backup. That
                        // covers the step this backup stored and any newer ones.
                        m_Part.Backup_RemoveAllAfterID(this.m_MeshBackupIDBeforeCreation);
                    }
                    else if (this.m_MeshBackupID == 0)
                    {
                        // ID 0 with no earlier step means this backup stored the first step, so
                        // the whole backup list goes.
                        m_Part.Backup_RemoveAll();
                    }
                    else
                    {
                        m_Part.Backup_RemoveAllAfterID(this.m_MeshBackupID - 1);
                    }
                }
                this.m_MeshBackupIDBeforeCreation = -1;
                this.m_MeshBackupID = -1;
                UnregisterPartInBackup(m_Part);
                m_Part = null;
                this.MergedPartSourceToothParts = null;
            }
        }
        //--------------------------------------------------------------------------
        public bool DidPartChangeSinceBackup
        {
            get
            {
                if (m_Part == null)
                    return false;
                // Returns on the first difference. Only teeth, disposal, triangle and vertex
                // counts, backup ID, file name and library info are compared. A change that
                // touches none of these reports false.
                if (ToothList.AreEqual(m_Part.Teeth, m_Teeth) == false)
                    return true;
                if (m_Part.IsDisposedViewerObject != m_PartWasDisposed)
                    return true;
                if (m_TriangleCount != m_Part.TriangleCount)
                    return true;
                if (m_VertexCount != m_Part.VertexCount)
                    return true;
                if (m_MeshBackupID < 0 && Debugger.IsAttached)
                {
                    Trace.Assert(m_MeshBackupID >= 0, "m_MeshBackupID >= 0");
                }
                // Any new step stored after the backup changes the current backup ID and counts as
                // a change.
                if (m_MeshBackupID != m_Part.Backup_FindBackupID())
                    return true;
                if (m_FileName != m_Part.FileName)
                    return true;
                if (object.Equals(m_LibraryPartInfo, m_Part.LibraryPartInfo) == false)
                    return true;
                return false;
            }
        }
        //-------------------------------------------------------------------------------
        //Use this if you want to remove "metadata", change a tooth attribute. 
        // Dont use it to undo a gingiva edit or a copy-part action
        public int RemoveNewerBackupStepsOfPart()
        {
            // Returns -1 for a missing or disposed part, a backup without a mesh step, or a part
            // without steps. Otherwise it returns the removed count.
            if (m_Part == null || m_Part.IsDisposedViewerObject)
                return -1;
            if (m_MeshBackupID < 0)
                return -1;
            if (m_Part.Backup_GetCount() <= 0)
                return -1;
            //do not remove the initial constructor steps!
            int iRemovedBackupSteps = (int)m_Part.Backup_GetCount() - (int)m_MeshBackupID;
            // Removes from the highest ID down, so lower IDs stay valid during the loop. Step
            // m_MeshBackupID itself is kept.
            for(int i = (int)m_Part.Backup_GetCount() - 1; i > (int)m_MeshBackupID; i--)
            {
                m_Part.Backup_RemoveByID(i);
            }
            // Success requires the step count to equal m_MeshBackupID + 1 afterwards. Any other count
            // returns -1 even though steps were already removed.
            if (m_Part.Backup_GetCount() != m_MeshBackupID + 1)
            {
                if (Debugger.IsAttached)
                {
                    Trace.Assert(m_Part.Backup_GetCount() == m_MeshBackupID + 1, "RemoveNewerBackupStepsOfPart failed?");
                }
                return -1;
            }
            return iRemovedBackupSteps;
        }
        //-------------------------------------------------------------------------------
    }
}
