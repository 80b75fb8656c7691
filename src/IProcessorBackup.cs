using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;

namespace DentalHelperLib
{
    /// <summary>
    /// The undo/redo backup that a processor keeps of the parts and teeth it changes: one ToothBackup
    /// per tooth. A part on several teeth gets one shared, reference-counted part backup.
    /// </summary>
    public partial class IProcessorBackup : IDisposable, IToothPartBackupHolder
    {
        private readonly Dictionary<Tooth, ToothBackup> m_Backups = new Dictionary<Tooth, ToothBackup>();
        private readonly Dictionary<ToothPart, ToothPartBackup> m_PartBackups = new Dictionary<ToothPart, ToothPartBackup>();

        /// <summary>
        /// Undo disposes the parts it removes at once instead of registering them for disposal.
        /// </summary>
        public bool ForceDisposeOfUnusedPartsInsteadOfRegistering { get; set; }

        /// <summary>
        /// The part's backup that another tooth still holds (counted once more), else a new one.
        /// </summary>
        public ToothPartBackup Acquire(ToothPart original)
        {
            lock (m_PartBackups)
            {
                if (m_PartBackups.TryGetValue(original, out var partBackup) && partBackup.m_Part != null)
                    partBackup.m_ReferenceCount++;
                else
                    m_PartBackups[original] = partBackup = new ToothPartBackup(original);
                return partBackup;
            }
        }

        /// <summary>
        /// Backups of the processor-applied flags of parts outside the backed-up part types.
        /// </summary>
        private readonly List<ToothPartBackup> m_ExtraProcessorsAppliedBackups = new List<ToothPartBackup>();

        /// <summary>
        /// Null when the tooth has no backup.
        /// </summary>
        public ToothBackup GetBackup(Tooth tooth)
        {
            ToothBackup backup;
            lock (m_Backups)
                return tooth != null && m_Backups.TryGetValue(tooth, out backup) ? backup : null;
        }

        /// <summary>
        /// Takes a new backup of the tooth; an earlier backup of the tooth is disposed.
        /// </summary>
        public ToothBackup AddBackup(Tooth tooth, ToothPartTypeCollection modifyingToothPartTypes, ConstructionParamCollection constructionParametersToBackup, bool restrictedToPartsOfHighestLevel, string processorName, bool ignoreTiltProjectMatrixChanges)
        {
            RemoveBackup(tooth, true);
            var backup = new ToothBackup(this, tooth, modifyingToothPartTypes, constructionParametersToBackup, restrictedToPartsOfHighestLevel, processorName, ignoreTiltProjectMatrixChanges);
            lock (m_Backups)
                m_Backups[tooth] = backup;
            return backup;
        }

        public void RemoveBackup(Tooth tooth, bool dispose)
        {
            ToothBackup backup;
            lock (m_Backups)
            {
                if (tooth == null || !m_Backups.TryGetValue(tooth, out backup))
                    return;
                m_Backups.Remove(tooth);
            }
            if (dispose)
                backup.Dispose();
        }

        private List<ToothBackup> Backups
        {
            get
            {
                lock (m_Backups)
                    return m_Backups.Values.ToList();
            }
        }

        /// <summary>
        /// The parts of all teeth's backups, each once.
        /// </summary>
        public List<ToothPart> PartsInThisBackup => Backups.SelectMany(b => b.PartsInThisBackup).Distinct().ToList();

        public List<ToothPart> GetPartsInThisBackupByType(ToothPartTypeCollection types) => Backups.SelectMany(b => b.GetPartsInThisBackupByType(types)).Distinct().ToList();

        public List<ToothPart> GetPartsInThisBackupByTypeForTooth(Tooth tooth, ToothPartTypeCollection types) => GetBackup(tooth)?.GetPartsInThisBackupByType(types) ?? new List<ToothPart>();

        /// <summary>
        /// The given parts that are not in the backup or changed since it was taken.
        /// </summary>
        public List<ToothPart> FindNewOrChangedPartsSinceProcessorUndoBackup(List<ToothPart> parts)
        {
            var inBackup = PartsInThisBackup;
            var result = new List<ToothPart>();
            foreach (var part in parts)
            {
                if (!inBackup.Contains(part))
                {
                    result.Add(part);
                    continue;
                }
                foreach (var backup in Backups)
                {
                    if (backup.PartBackups.TryGetValue(part, out var partBackup) && partBackup != null && partBackup.DidPartChangeSinceBackup)
                    {
                        result.Add(part);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Remembers the processor-applied flags of the backed-up teeth's other parts, so that a full
        /// undo also resets them.
        /// </summary>
        public void StoreExtraProcessorsAppliedOfPartsInTeethThatAreNotModifiedParts()
        {
            foreach (var backup in Backups)
            {
                if (backup.Tooth == null)
                    continue;
                var inBackup = backup.PartsInThisBackup;
                foreach (var part in backup.Tooth.Parts)
                {
                    if (part == null || part.IsDisposedViewerObject || inBackup.Contains(part))
                        continue;
                    lock (m_ExtraProcessorsAppliedBackups)
                        m_ExtraProcessorsAppliedBackups.Add(new ToothPartBackup(part));
                }
            }
        }

        public void Undo()
        {
            foreach (var backup in Backups)
                backup.Undo(ForceDisposeOfUnusedPartsInsteadOfRegistering, true);
            lock (m_ExtraProcessorsAppliedBackups)
                foreach (var partBackup in m_ExtraProcessorsAppliedBackups)
                    partBackup.UndoProcessorAppliedFlags();
        }

        public void Undo(Tooth tooth)
        {
            GetBackup(tooth)?.Undo(ForceDisposeOfUnusedPartsInsteadOfRegistering, true);
        }

        public void Undo(Tooth tooth, ToothPartTypeCollection partTypes)
        {
            GetBackup(tooth)?.Undo(partTypes);
        }

        public void Undo(ToothPartTypeCollection partTypes)
        {
            foreach (var backup in Backups)
                backup.Undo(partTypes);
        }

        public void Undo(Tooth tooth, ToothPart part)
        {
            GetBackup(tooth)?.Undo(part);
        }

        public void Undo(ToothPart part)
        {
            foreach (var backup in Backups)
                backup.Undo(part);
        }

        public void Backup_TrimAllAfterUndoAction(ToothPart part)
        {
            foreach (var backup in Backups)
                backup.Backup_TrimAllAfterUndoAction(part);
        }

        public void Dispose()
        {
            List<ToothBackup> backups;
            lock (m_Backups)
            {
                backups = m_Backups.Values.ToList();
                m_Backups.Clear();
            }
            foreach (var backup in backups)
                backup.Dispose();
            lock (m_ExtraProcessorsAppliedBackups)
            {
                foreach (var partBackup in m_ExtraProcessorsAppliedBackups)
                    partBackup.Dispose();
                m_ExtraProcessorsAppliedBackups.Clear();
            }
        }
    }
}
