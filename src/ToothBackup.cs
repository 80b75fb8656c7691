/*
 * Captures a snapshot of one tooth so that later edits can be rolled back. The snapshot holds its
 * axis token, reconstruction type, gingiva flag, a chosen set of construction parameters and one
 * ToothPartBackup per selected part. Overwrite takes the snapshot; the Undo overloads restore
 * either single parts, parts of given types, or the whole tooth. A full Undo also removes parts
 * that appeared after the snapshot, either disposing them at once or holding weak references until
 * PartsRegisteredForDisposalFinish runs. Most members lock on the shared parts holder when one is
 * given, otherwise on the instance itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;

namespace DentalHelperLib
{
    public class ToothBackup : IDisposable
    {
        /// <summary>
        /// When set, part backups come from Acquire on this holder instead of being constructed
        /// here. It is also the lock object, so instances that share a holder serialize their
        /// locked sections.
        /// </summary>
        public IToothPartBackupHolder m_partsHolder = null;
        /// <summary>
        /// The keys decide which parts survive a full Undo. Values are null-checked before every
        /// use.
        /// </summary>
        private Dictionary<ToothPart, ToothPartBackup> m_PartBackups = new();
        private Tooth.ToothAxisBackupToken? m_ToothAxisBackup = null;
        private Vec3 m_AxisMesial;
        private Vec3 m_AxisOcclusal;
        private Tooth m_Tooth = null;
        private ReconstructionType? m_ReconstructionType = null;
        private ReconstructionType? m_ReconstructionTypeRemoved = null;
        /// <summary>
        /// Maps each parameter captured by Overwrite or AddConstructionParamToBackup to its value;
        /// a null value means the tooth did not contain that parameter. Destroy sets the whole
        /// dictionary to null.
        /// </summary>
        private Dictionary<ConstructionParam, double?> m_ConstructionParams = null;
        private ToothPart m_PartOfHighestLevel = null;
        private ToothPartType m_CurrentTypeOfHighestLevel = default;
        private ConstructionParamCollection m_ConstructionParametersToBackup;
        private bool m_restrictedToPartsOfHighestLevel;
        private ToothPartTypeCollection m_ModifyingToothPartTypes;
        private string m_ProcessorNameIfApplicable;
        private bool m_preconditionedGingiva;
        private bool m_ignoreTiltProjectMatrixChanges;

        /// <summary>
        /// Weak references to parts that a full Undo detached without disposing; created lazily and
        /// set back to null once PartsRegisteredForDisposalFinish has run.
        /// </summary>
        internal List<WeakReferenceT<ToothPart>> PartsRegisteredForDisposal = null;

        /// <summary>
        /// With a null tooth nothing is captured and Overwrite is not called, so the Undo overloads
        /// that check m_Tooth return without acting.
        /// </summary>
        public ToothBackup(IToothPartBackupHolder partsHolder, Tooth tooth, ToothPartTypeCollection ModifyingToothPartTypes, ConstructionParamCollection ConstructionParametersToBackup, bool restrictedToPartsOfHighestLevel, string ProcessorNameIfApplicable, bool ignoreTiltProjectMatrixChanges)
        {
            lock (partsHolder == null ? this : (object)partsHolder)
            {
                m_partsHolder = partsHolder;
                m_Tooth = tooth;
                m_ignoreTiltProjectMatrixChanges = ignoreTiltProjectMatrixChanges;

                if (tooth != null)
                {
                    m_AxisMesial = tooth.AxisMesial;
                    m_AxisOcclusal = tooth.AxisOcclusal;
                    m_preconditionedGingiva = tooth.PreconditionedGingiva;

                    // A copy, because Backup_AddPart may add types to it. A null collection means
                    // parts of every type except ignored types are backed up and may be removed on Undo.
                    if (ModifyingToothPartTypes != null) m_ModifyingToothPartTypes = new ToothPartTypeCollection(ModifyingToothPartTypes);
                    else m_ModifyingToothPartTypes = null;

                    m_ConstructionParametersToBackup = new ConstructionParamCollection(ConstructionParametersToBackup);
                    m_restrictedToPartsOfHighestLevel = restrictedToPartsOfHighestLevel;
                    m_ProcessorNameIfApplicable = ProcessorNameIfApplicable;
                    // Takes the first snapshot with the settings stored above.
                    Overwrite();
                }
            }
        }

        /// <summary>
        /// When the tooth belongs to a jaw, Dispose is queued on that jaw's dispatcher at Normal
        /// priority so it runs on the dispatcher thread; otherwise it runs directly on the
        /// finalizer thread.
        /// </summary>
        ~ToothBackup()
        {
            if (m_Tooth != null && m_Tooth.Jaw != null) m_Tooth.Jaw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(Dispose));
            else Dispose();
        }

        /// <summary>
        /// Destroy takes the same lock again, which is allowed because Monitor locks are reentrant;
        /// m_Tooth is kept, so Overwrite can refill the backup afterward.
        /// </summary>
        public void Dispose()
        {
            lock (m_partsHolder == null ? this : (object)m_partsHolder)
            {
                Destroy();
            }
        }

        /// <summary>
        /// Destroy runs first, so old part backups are released and pending disposals are finished
        /// before a new snapshot is taken. Types added to m_ModifyingToothPartTypes by a forced
        /// Backup_AddPart stay in place across overwrites.
        /// </summary>
        public void Overwrite()
        {
            lock (m_partsHolder == null ? this : (object)m_partsHolder)
            {
                Destroy();
                if (m_Tooth == null) return;

                m_CurrentTypeOfHighestLevel = m_Tooth.ToothPartTypeOfHighestLevel;
                m_PartOfHighestLevel = m_Tooth.PartOfHighestLevel;

                {
                    m_ToothAxisBackup = m_Tooth.ToothAxisBackupGenerateToken();

                    m_ReconstructionType = m_Tooth.ReconstructionType;
                    m_ReconstructionTypeRemoved = m_Tooth.RemovedReconstructionType;

                    if (m_ConstructionParametersToBackup != null)
                    {
                        m_ConstructionParams = new Dictionary<ConstructionParam, double?>();
                        foreach (ConstructionParam p in m_ConstructionParametersToBackup)
                        {
                            if (ApplicationSettings.DebugConstructionParamBackups)
                            {
                                // Each counter increment here is matched in Destroy by one
                                // decrement per parameter found in m_ConstructionParams.
                                m_Tooth.Debug_UpdateConstructionParamBackupCount(p, true);
                            }

                            if (m_Tooth.ConstructionParameters.ContainsKey(p))
                            {
                                m_ConstructionParams[p] = m_Tooth.GetConstructionParam(p, false);
                            }
                            else
                            {
                                // The absence is recorded so that a full Undo passes null back to
                                // SetConstructionParam for this parameter.
                                m_ConstructionParams[p] = null;
                            }
                        }
                    }

                    // A part is backed up only if it is non-null, not disposed, of a modifying
                    // type (or the collection is null) and not an ignored type. Example: modifying
                    // types {A} and parts a1 of type A and b1 of type B gives a backup for a1
                    // only.
                    foreach (var p in m_Tooth.Parts)
                    {
                        if (p == null || p.IsDisposedViewerObject) continue;

                        if (m_ModifyingToothPartTypes != null && !m_ModifyingToothPartTypes.Contains(p.PartType)) continue;

                        if (ToothPartTypeCollection.IgnoreInProcessorBackupPartTypes.Contains(p.PartType)) continue;

                        // The dictionary is empty after Destroy, so this branch runs only when the
                        // same part is enumerated twice; the earlier backup is disposed before it
                        // is replaced.
                        if (m_PartBackups.ContainsKey(p))
                        {
                            if (m_PartBackups[p] != null) m_PartBackups[p].Dispose();
                            m_PartBackups[p] = m_partsHolder == null ? new ToothPartBackup(p) : m_partsHolder.Acquire(p);
                        }
                        else
                        {
                            m_PartBackups.Add(p, m_partsHolder == null ? new ToothPartBackup(p) : m_partsHolder.Acquire(p));
                        }

                    }
                }
            }
        }

        /// <summary>
        /// creates a new partbackup for the given part and replaces the old partbackup for the given part - if one exists
        /// </summary>
        public bool Backup_AddPart(ToothPart part, bool overwrite, bool forceEvenIfNotInModifyingToothPartTypes)
        {
            // Returns false when nothing can be backed up. Returns true when a backup exists
            // afterward, including when an existing one is kept because overwrite is false.
            if (part == null) return false;

            lock (m_partsHolder == null ? this : (object)m_partsHolder)
            {
                if (part == null || part.IsDisposedViewerObject) return false;
                if (m_ModifyingToothPartTypes != null && !m_ModifyingToothPartTypes.Contains(part.PartType))
                {
                    // Forcing widens the modifying types. The full Undo then also removes parts of
                    // this type that have no backup, unless the type is ignored.
                    if (forceEvenIfNotInModifyingToothPartTypes) m_ModifyingToothPartTypes.Add(part.PartType);
                    else return false;
                }

                if (m_PartBackups.ContainsKey(part))
                {
                    if (!overwrite) return true;

                    if (m_PartBackups[part] != null) m_PartBackups[part].Dispose();
                    m_PartBackups[part] = m_partsHolder == null ? new ToothPartBackup(part) : m_partsHolder.Acquire(part);
                    return true;
                }
                m_PartBackups.Add(part, m_partsHolder == null ? new ToothPartBackup(part) : m_partsHolder.Acquire(part));
            }
            return true;
        }
        /// <summary>
        /// Forwards the trim to every backup whose part is this part; the tooth-level state is not
        /// touched.
        /// </summary>
        public void Backup_TrimAllAfterUndoAction(ToothPart part)
        {
            if (part == null) return;

            foreach (var pBackup in m_PartBackups.Values)
            {
                if (pBackup == null) continue;
                if (pBackup.m_Part != part) continue;

                pBackup.Backup_TrimAllAfterUndoAction();
            }
        }

        /// <summary>
        /// Restores only the backups of this part. Parts are not removed, and parameters, axis and
        /// reconstruction type are left unchanged.
        /// </summary>
        public void Undo(ToothPart part)
        {
            foreach (var pBackup in m_PartBackups.Values)
            {
                if (pBackup == null) continue;
                if (pBackup.m_Part != part) continue;

                pBackup.Undo(m_ignoreTiltProjectMatrixChanges);

            }
        }
        public void Undo(ToothPartTypeCollection partTypes)
        {
            if (partTypes == null) return;

            foreach (var pBackup in m_PartBackups.Values)
            {
                if (pBackup == null) continue;
                // Assumes every stored backup has a non-null m_Part.
                if (!partTypes.Contains(pBackup.m_Part.PartType)) continue;

                pBackup.Undo(m_ignoreTiltProjectMatrixChanges);
            }
        }
        /// <summary>
        /// The restore order is: part backups first, then removal of parts added since the
        /// snapshot, then construction parameters, the axis token, the gingiva flag and, if
        /// requested, the reconstruction type.
        /// </summary>
        public void Undo(bool forceDisposeOfUnusedPartsInsteadOfRegistering, bool undoReconstructionTypeChanges)
        {
            lock (m_partsHolder == null ? this : (object)m_partsHolder)
            {
                if (m_Tooth == null) return;

                foreach (var pBackup in m_PartBackups.Values)
                {
                    if (pBackup == null) continue;
                    pBackup.Undo(m_ignoreTiltProjectMatrixChanges);
                }

                // Parts are collected first and removed afterward, so m_Tooth.Parts is not changed
                // while it is being enumerated.
                var partsToRemove = new List<ToothPart>();
                foreach (var p in m_Tooth.Parts)
                {
                    if (p == null) continue;
                    if (m_ModifyingToothPartTypes == null || m_ModifyingToothPartTypes.Contains(p.PartType))
                    {
                        // A part of a modifying type with no backup was added after the snapshot,
                        // so it is removed. Parts of ignored types never get a backup and are kept.
                        if (!m_PartBackups.ContainsKey(p) && !ToothPartTypeCollection.IgnoreInProcessorBackupPartTypes.Contains(p.PartType)) partsToRemove.Add(p);
                    }
                    else
                    {
                        // Parts of non-modifying types are normally kept. Only a disposed one
                        // without a backup is removed.
                        if (p.IsDisposedViewerObject)
                        {
                            if (Viewer.CustomerID == 0 && !ToothPartTypeCollection.IgnoreInProcessorBackupPartTypes.Contains(p.PartType))
                            {
                                DentalConfig.SolverenMessageBox.Show("Dear developer. Why is there a disposed viewer object, that was not marked in GetModfiedParts in the processor?");
                            }
                            if (!m_PartBackups.ContainsKey(p)) partsToRemove.Add(p);
                        }
                    }
                }

                foreach (var p in partsToRemove)
                {
                    if (p == null) continue;
                    m_Tooth.RemovePart(p);
                    // When disposal is not forced, a weak reference is stored and
                    // PartsRegisteredForDisposalFinish disposes the part later, unless it has been
                    // collected or attached to a tooth again by then.
                    if (forceDisposeOfUnusedPartsInsteadOfRegistering)
                    {
                        p.Dispose();
                    }
                    else
                    {
                        if (PartsRegisteredForDisposal == null) PartsRegisteredForDisposal = new List<WeakReferenceT<ToothPart>>();
                        PartsRegisteredForDisposal.Add(new WeakReferenceT<ToothPart>(p));
                    }
                }

                if (m_ConstructionParams != null)
                {
                    // Every captured key is written back, including keys added through
                    // AddConstructionParamToBackup after the snapshot.
                    foreach (var constructionParam in m_ConstructionParams.Keys)
                    {
                        m_Tooth.SetConstructionParam(constructionParam, m_ConstructionParams[constructionParam]);
                    }
                }

                if (m_ToothAxisBackup != null)
                {
                    var token = m_ToothAxisBackup.Value;
                    m_Tooth.ToothAxisBackupRevertToOldToken(token);
                }
                m_Tooth.PreconditionedGingiva = m_preconditionedGingiva;
                // The type is reset only when requested, captured and actually changed; only in
                // that case is the removed reconstruction type restored with it.
                if (undoReconstructionTypeChanges && m_ReconstructionType != null && m_Tooth.ReconstructionType != m_ReconstructionType.Value)
                {
                    m_Tooth.ReconstructionType = m_ReconstructionType.Value;
                    m_Tooth.RemovedReconstructionType = m_ReconstructionTypeRemoved;
                }
            }
        }
        /// <summary>
        /// Forwards to each part backup only; no parts are removed and the tooth-level fields are
        /// not restored.
        /// </summary>
        public void UndoProcessorAppliedFlags()
        {
            lock (m_partsHolder == null ? this : (object)m_partsHolder)
            {
                if (m_Tooth == null) return;

                foreach (var pBackup in m_PartBackups.Values)
                {
                    if (pBackup == null) continue;
                    pBackup.UndoProcessorAppliedFlags();
                }
            }
        }
        public void PartsRegisteredForDisposalFinish()
        {
            if (PartsRegisteredForDisposal != null)
            {
                foreach (var p in PartsRegisteredForDisposal)
                {
                    var part = p.Target;
                    // Skips parts that are already collected or disposed, and parts that belong to
                    // a tooth again, such as ones re-added after the Undo.
                    if (part == null || part.IsDisposedViewerObject || part.Tooth != null) continue;

                    part.Dispose();
                }
                // Clearing the list ensures that each registered part is handled only once.
                PartsRegisteredForDisposal = null;
            }
        }

        /// <summary>
        /// The axis token, the reconstruction types and m_PartOfHighestLevel are kept. With no part
        /// backups left, a full Undo would treat every non-ignored part of a modifying type as
        /// newly added and remove it, so call Overwrite before undoing again.
        /// </summary>
        public void Destroy()
        {
            lock (m_partsHolder == null ? this : (object)m_partsHolder)
            {
                foreach (var pb in m_PartBackups.Values)
                {
                    if (pb != null) pb.Destroy();
                }

                if (m_ConstructionParametersToBackup != null)
                {
                    foreach (var p in m_ConstructionParametersToBackup)
                    {
                        if (m_Tooth != null && ApplicationSettings.DebugConstructionParamBackups && m_ConstructionParams != null && m_ConstructionParams.ContainsKey(p))
                        {
                            m_Tooth.Debug_UpdateConstructionParamBackupCount(p, false);
                        }
                    }
                }

                m_PartBackups.Clear();
                m_ConstructionParams = null;
                m_CurrentTypeOfHighestLevel = default;

                PartsRegisteredForDisposalFinish();
            }
        }


        public Tooth Tooth => m_Tooth;

        /// <summary>
        /// A read-only view of the live dictionary, not a copy; it reflects later Overwrite and
        /// Backup_AddPart calls.
        /// </summary>
        internal IReadOnlyDictionary<ToothPart, ToothPartBackup> PartBackups => m_PartBackups;

        /// <summary>
        /// Builds a new list on every call, so callers may change the list without affecting the
        /// backup.
        /// </summary>
        public List<ToothPart> PartsInThisBackup
        {
            get
            {
                var l = new List<ToothPart>();
                l.AddRange(m_PartBackups.Keys);
                return l;
            }
        }

        public List<ToothPart> GetPartsInThisBackupByType(ToothPartTypeCollection type)
        {
            return PartsInThisBackup.Where(p => type.Contains(p.PartType)).ToList();
        }

        /// <summary>
        /// Checks only whether the parameter is configured for backup, not whether a value has been
        /// captured for it.
        /// </summary>
        public bool IsConstructionParamInBackup(ConstructionParam param)
        {
            return m_ConstructionParametersToBackup.Contains(param);
        }

        /// <summary>
        /// Captures the current value immediately, without Overwrite. A later full Undo restores
        /// the value from this call, and calling it again replaces the captured value.
        /// </summary>
        public void AddConstructionParamToBackup(ConstructionParam param)
        {
            if (!m_ConstructionParametersToBackup.Contains(param)) m_ConstructionParametersToBackup.Add(param);

            if (ApplicationSettings.DebugConstructionParamBackups)
            {
                m_Tooth.Debug_UpdateConstructionParamBackupCount(param, true);
            }

            if (m_Tooth.ConstructionParameters.ContainsKey(param))
            {
                m_ConstructionParams[param] = m_Tooth.GetConstructionParam(param, false);
            }
            else
            {
                m_ConstructionParams[param] = null;
            }
        }
    }
}
