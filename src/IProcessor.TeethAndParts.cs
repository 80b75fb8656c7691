using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalHelperLib
{
    public partial class IProcessor : IIProcessor, IDisposable
    {
        public ObjectPartInfo StartLocationInfo
        {
            get { return m_StartLocationInfo; }
            set { m_StartLocationInfo = value; }
        }

        public ToothPart StartInfoLocationToothPart
        { get { return StartLocationInfo?.ViewerObject as ToothPart; } }

        public ToothPartType? StartInfoLocationPartType
        { get { return StartInfoLocationToothPart?.PartType; } }

        public Jaw GetJaw() // override for special jaw determination, default implementation uses first tooth in teeth list
        {
            // With no teeth there is no jaw. Otherwise the first tooth after sorting decides it.
            if (m_teeth == null || m_teeth.Count == 0)
            {
                return null;
            }
            return m_teeth[0].Jaw;
        }

        public List<Tooth> Teeth
        {
            get
            {
                if (m_teeth == null)
                {
                    return new List<Tooth>();
                }
                // Returns a copy, so adding to it does not change the processor. Use Teeth's
                // setter or AddPossiblyApplicableTooth instead.
                return new List<Tooth>(m_teeth); // both lists are sorted along jaw
            }
            set
            {
                // This copies the caller's list before sorting, so the caller's order is left
                // alone. A null value throws here.
                m_teeth = new List<Tooth>(value);
                ToothSorter.SortTeethAlongJaw(m_teeth);
            }
        }

        public System.Collections.Generic.IEnumerable<Tooth> TeethSortedAlongJaw
        { get { return m_teeth.OrderBy(t => Tooth.TOOTH_NUMBER_TO_EXTENDED(t.ToothNumber)); } }

        public int HighPriority
        {
            get
            {
                return _HighPriorityDefault;
            }
        }

        public virtual ToothPartTypeCollection GetModifiedParts() => DentalData.ToothPartTypeCollection.None;        // return a list of all Tooth Parts that this processor

        public virtual ToothPartTypeCollection GetModifiedPartsIndirectly() => DentalData.ToothPartTypeCollection.None;        // return a list of all Tooth Parts that this processor

        /// <summary>rather enforce the processor to work ONLY with these parts as mesh data, currently this is only used for some visualization tweeks
        /// please consider to override this function with a more specific one
        /// </summary>
        /// <returns> returns some input part, don't mix input with modified parts
        /// </returns>
        public virtual ToothPartTypeCollection GetInputParts() => DentalData.ToothPartTypeCollection.None;
        public virtual bool? DicomDataIsInputPart => false;
        public virtual ToothPartTypeCollection GetRequiredParts() => DentalData.ToothPartTypeCollection.None; // rather avoid asking for parts that might not exist on all selected teeth since 2019.8.26.
        public virtual ToothPartTypeCollection GetForbiddenParts() => DentalData.ToothPartTypeCollection.None;        // this is the list of all teeth parts that a user of this processor should continue not to modify, because this processor will recognize user modifications (otherwise processors created by users could ignore the predefined parts)
        public virtual DentalData.ImplantTypeCollection GetForbiddenImplantTypes() => null; // return some specific ImplantTypes your processor can not process - only required besides GetForbiddenParts() for ImplantPlanningMode
        public virtual DentalData.ImplantTypeCollection GetRequiredImplantTypes() => null; // return all that are required - only required besides GetRequiredParts() & GetForbiddenParts() for ImplantPlanningMode
        public virtual ReconstructionTypeCollection GetRequiredReconstructionType() => ReconstructionTypeCollection.All;
        public virtual ReconstructionTypeCollection GetRequiredReconstructionType(Tooth t) => GetRequiredReconstructionType();
        public virtual ReconstructionTypeCollection GetForbiddenReconstructionType() => ReconstructionTypeCollection.None;

        public bool ModifiesOnlyOnePart { get { return m_modifiesOnlyOnePart; } set { m_modifiesOnlyOnePart = value; } }

        public virtual List<Tooth> AddPossiblyApplicableToothForInputParts(bool onlyFirstPartForEachTooth) => AddPossiblyApplicableTooth(GetAllPartsForInput(onlyFirstPartForEachTooth)); // add for all Tooth Parts which are used by the processor

        public virtual List<Tooth> AddPossiblyApplicableToothForModifiedParts(bool onlyFirstPartForEachTooth) => AddPossiblyApplicableTooth(GetAllPartsToModify(onlyFirstPartForEachTooth)); // add all Tooth that represent modified parts

        /// <summary>
        /// Merges the teeth added for each part, with no duplicates. Null or empty input adds
        /// nothing and returns an empty list.
        /// </summary>
        public List<Tooth> AddPossiblyApplicableTooth(List<ToothPart> forTheseParts) // ApplicableTeeth is needed for specific configurations, so then: make sure you reset the ApplicleTeeth cache manually after/before that
        {
            var addedTeeth = new List<Tooth>();

            if (forTheseParts == null || forTheseParts.Count == 0)
            {
                return addedTeeth;
            }
            foreach (ToothPart tp in forTheseParts)
            {
                foreach (Tooth t in this.AddPossiblyApplicableTooth(tp))
                {
                    if (!addedTeeth.Contains(t))
                    {
                        addedTeeth.Add(t);
                    }
                }
            }
            return addedTeeth;
        }

        /// <summary>
        /// Adds every tooth carrying this part that is not yet applicable. Only teeth that actually
        /// became applicable are returned.
        /// </summary>
        public List<Tooth> AddPossiblyApplicableTooth(ToothPart forAllTeethOfThisPart)
        {
            var addedTeeth = new List<Tooth>();
            if (forAllTeethOfThisPart == null || forAllTeethOfThisPart.Teeth.Count == 0)
            {
                return addedTeeth;
            }
            if (m_teeth == null)
            {
                m_teeth = new List<Tooth>();
            }
            foreach (Tooth t in forAllTeethOfThisPart.Teeth)
            {
                if (!ApplicableTeeth.Contains(t))
                {
                    // This add is repeated inside the Tooth overload. Doing it here first makes
                    // sure m_teeth exists and holds the tooth.
                    if (!m_teeth.Contains(t))
                    {
                        m_teeth.Add(t);
                    }
                    if (this.AddPossiblyApplicableTooth(t))
                    {
                        addedTeeth.Add(t);
                    }
                }
            }
            return addedTeeth;
        }

        public event EventHandler<Tooth> PossiblyApplicableToothAdded;

        /// <summary>
        /// Returns true when the tooth is already applicable. Otherwise it adds the tooth to
        /// m_teeth, flushes the cache and recomputes. The event fires only when the tooth becomes
        /// applicable through this call.
        /// </summary>
        public bool AddPossiblyApplicableTooth(Tooth t)
        {
            // Teeth never set means no processor context, so nothing is added. The ToothPart
            // overload creates the list first to avoid this.
            if (m_teeth == null)
            {
                return false;
            }

            if (ApplicableTeeth.Contains(t))
            {
                return true; // ok
            }
            // The tooth stays in m_teeth even when it turns out not applicable, so later cache
            // rebuilds consider it again.
            if (!m_teeth.Contains(t))
            {
                m_teeth.Add(t);
            }
            // The cache must be cleared before the check, or the new tooth would be judged against
            // the stale list.
            m_ApplicableTeeth = null;
            bool retVal = ApplicableTeeth.Contains(t);

            if (!retVal)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    ExoMessageBox.Show("WARNING: AddPossiblyApplicableTooth failed. Did you plan that to possible fail?!");
                }
            }
            else
            {
                PossiblyApplicableToothAdded?.Invoke(this, t);
            }
            return retVal;
        }

        public bool DisableApplicableTeethCaching { get; set; }

        public List<Tooth> ApplicableTeethLower
        {
            get
            {
                var teeth = this.ApplicableTeeth;
                if (teeth == null) { return null; }

                var result = new List<Tooth>(teeth.Count);
                for (int i = 0; i < teeth.Count; i++)
                {
                    if (teeth[i].IsLower ?? false) result.Add(teeth[i]);
                }
                return result;
            }
        }

        public List<Tooth> ApplicableTeethUpper
        {
            get
            {
                var teeth = this.ApplicableTeeth;
                if (teeth == null) { return null; }

                var result = new List<Tooth>(teeth.Count);
                for (int i = 0; i < teeth.Count; i++)
                {
                    if (teeth[i].IsUpper ?? false) result.Add(teeth[i]);
                }
                return result;
            }
        }

        public bool? ApplicapleTeethAreLowerOrUpper
        {
            get
            {
                var lC = ApplicableTeethLower.Count > 0;
                var uC = ApplicableTeethUpper.Count > 0;
                // Both sides present yields null, only lower yields true, and upper only or none
                // yields false. Both counts call ApplicableTeeth, so with caching disabled this
                // recomputes twice.
                return lC ? (uC ? (bool?)null : true) : false;
            }
        }

        public List<Tooth> ApplicableTeethLowerOrUpper(bool? getLowerOnly)
        {
            if (getLowerOnly == null) { return ApplicableTeeth; }
            return getLowerOnly.Value ? ApplicableTeethLower : ApplicableTeethUpper;
        }

        public void ApplicableTeethFlushCache()
        {
            m_ApplicableTeeth = null;
        }

        public bool IsToothInApplicableToothCache(Tooth t)
        {
            return m_ApplicableTeeth != null && m_ApplicableTeeth.Contains(t);
        }

        /// <summary>
        /// Cached list of teeth from m_teeth that GetApplicableTeeth accepts. Callers always get a
        /// copy, so changing the returned list never alters the cache.
        /// </summary>
        public List<Tooth> ApplicableTeeth
        {
            get
            {
                if (m_teeth == null)
                {
                    return new List<Tooth>();
                }
                int count = 0;
                // With caching disabled every read recomputes, and the result is still stored, so
                // IsToothInApplicableToothCache reflects the last read.
                if (this.DisableApplicableTeethCaching) // trigger a fresh calculation of ApplicableTeeth
                {
                    m_ApplicableTeeth = this.GetApplicableTeeth(m_teeth, ref count);
                    if (m_ApplicableTeeth != null)
                    {
                        m_ApplicableTeeth = new List<Tooth>(m_ApplicableTeeth);
                    }
                }
                // Null means the cache was flushed, so an empty list is still a valid cached
                // result and is not recomputed.
                if (m_ApplicableTeeth == null) // perform a fresh evaluation on demand
                {

                    if (m_teeth == null) { return new List<Tooth>(); } // (needed, since m_teeth got deleted in the mean time
                    m_ApplicableTeeth = this.GetApplicableTeeth(m_teeth, ref count);
                    if (m_ApplicableTeeth != null)
                    {
                        m_ApplicableTeeth = new List<Tooth>(m_ApplicableTeeth);
                    }
                }
                // If GetApplicableTeeth returned null this copy throws, so overrides must return a
                // list.
                return new List<Tooth>(m_ApplicableTeeth);
            }
        }

        public System.Collections.Generic.IEnumerable<Tooth> ApplicableTeethSortedAlongJaw
        { get { return ApplicableTeeth.OrderBy(t => Tooth.TOOTH_NUMBER_TO_EXTENDED(t.ToothNumber)); } }

        public string ControlTypeName // returns m_controlTypeName
        {
            get
            {
                return m_controlTypeName;
            }
            set
            {
                m_controlTypeName = value;
            }
        } // expert function: the variable m_controlTypeName normally should be null

        public string ProcessorName // Use this to address processor in configuration files
        {
            get
            {
                return GetType().ToString();
            }
        }

        public string ProcessorNameWithoutNamespace // same but without namespace or any prepended position
        {
            get
            {
                return GetType().Name;
            }
        }

        public IProcessorBackup UndoActionBackup { get { return m_UndoActionBackup; } }// redo and undo are only part of IIProcessorControl

        protected virtual bool? IgnoreExistingPartToModifyInstance(ToothPart tp) => false; // this is used in GetPartToModify

        /// <summary>
        /// Walks GetModifiedParts in order. It returns the first existing part that passes the
        /// treatment-plan filter and the ignore check and is not also listed as modified
        /// indirectly. Failing that, when enabled it returns the first backup part of that type.
        /// </summary>
        public virtual ToothPart GetPartToModify(Tooth t)
        {
            if (this.GetModifiedParts() != null)
            {
                var modifiedPartsIndirectly = this.GetModifiedPartsIndirectly();
                foreach (ToothPartType ptt in this.GetModifiedParts())
                {
                    var tp = t[ptt]; // t.Parts returns only parts that actually exist, (t[Tooth...]) is often the better alternative to (t.Parts.First|FirstOrDefault(tp=>tp.PartType==Tooth...)
                    if (tp != null)
                    {
                        if (this.TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts) // this is important, since some InputParts are modified in one or other way, but the InputParts are actually not modified in the TreatmentPlan
                        {
                            // A null filter result counts as keep. Only an explicit false skips
                            // the part.
                            if ((this.TreatmentPlanOptionInteractiveSessionShallFilterOnToothPartPossiblyWithReadingCacheIfExists(t, tp, isInputPart: false) ?? true) == false)
                            {
                                continue;
                            }
                        }

                        bool? IgnoreExistingPartToModify = IgnoreExistingPartToModifyInstance(tp);
                        // Parts also listed in GetModifiedPartsIndirectly never count as the
                        // direct part to modify. The loop goes on to the next type.
                        if (IgnoreExistingPartToModify == true || (modifiedPartsIndirectly != null && modifiedPartsIndirectly.Contains(ptt))) { continue; }
                        return tp;
                    }

                    // This is reached only when the tooth has no part of this type. A live part
                    // that was filtered or ignored skips the backup lookup for that type.
                    if (this._GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup && this.UndoActionBackup != null)
                    {
                        // PART FROM CURRENT IPROCESSOR UNDO-BACKUP
                        // ========================================
                        // if the method shall also look inside the backup for a matching part
                        var partsInBackup = this.UndoActionBackup.GetPartsInThisBackupByTypeForTooth(t, (ToothPartTypeCollection)ptt);
                        if (partsInBackup != null && partsInBackup.Count > 0)
                        {
                            foreach (var tpInBackup in partsInBackup)
                            {
                                bool? IgnoreExistingPartToModify = IgnoreExistingPartToModifyInstance(tpInBackup);
                                if (IgnoreExistingPartToModify == true) { continue; } // this is not a successfull evaluation, continue with next
                                return tpInBackup;
                            }
                        }
                        // ========================================
                    }
                }
            }
            return null;
        }

        /// <summary>This method returns the Tooth Part that this processor uses as a source (input)
        /// Note: in general this function should be used in a way that it can evaluate without any central backup or meta-backup
        /// exception of these is: modifies only one to several teeth with a TwoStep treatment, where both steps shall create one node in the treatment plan.
        /// </summary>
        /// <param name="t">The Tooth t for which this method should return the Tooth part that this processor uses as a source (input)</param>
        /// <returns>The Tooth Part that this processor uses as a source (input)</returns>
        public virtual ToothPart GetPartForInput(Tooth t)
        {
            // Guard needed because the indexer t[ptt] would be used on a null tooth.
            if (t == null) { return null; }
            if (GetInputParts() != null)
            {
                foreach (ToothPartType ptt in GetInputParts())
                {
                    var tp = t[ptt];
                    if (tp != null)
                    {
                        if (this.TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts) // this is important, since some InputParts are modified in one or other way, but the InputParts are actually not modified in the TreatmentPlan
                        {
                            if ((this.TreatmentPlanOptionInteractiveSessionShallFilterOnToothPartPossiblyWithReadingCacheIfExists(t, tp, isInputPart: true) ?? true) == false)
                            {
                                continue;
                            }
                        }
                        return tp;
                    }
                    // if the tooth part does not exist, check if a ToothPart of the same type exists in the undo backup of this processor

                    // support to work with part instances that have been recently recognized as Undo-Backup, and not yet recognized as backup of the current treatment plan
                    if (this._GetPartForInputShouldIncludePartsFromCurrentProcessorBackup && this.UndoActionBackup != null)
                    {
                        var partsInBackup = UndoActionBackup.GetPartsInThisBackupByTypeForTooth(t, (ToothPartTypeCollection)ptt);
                        if (partsInBackup != null && partsInBackup.Count > 0)
                        {
                            return partsInBackup[0];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// With the flag set, returns one input part per applicable tooth. Otherwise it returns
        /// every part of the input types plus the chosen part, plus matching backup parts.
        /// </summary>
        public virtual List<ToothPart> GetAllPartsForInput(bool getOnlyFirstPartOfTooth)
        {
            var result = new List<ToothPart>();
            var inputParts = this.GetInputParts();
            foreach (Tooth t in this.ApplicableTeeth)
            {
                var partForInput = this.GetPartForInput(t); // find possible instances from the backup that are not parsed with TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts but may become into effect, since this is an input. parts and (all) backups. parts might change the appearance!!!!! so don't remove
                if (getOnlyFirstPartOfTooth)
                {
                    if (partForInput != null && !result.Contains(partForInput))
                    {
                        result.Add(partForInput);
                    }
                } // tooth wise
                else
                {
                    foreach (ToothPart tp in t.Parts)
                    {
                        // Including partForInput keeps a part whose type is outside GetInputParts.
                        // It can be chosen through an override of GetPartForInput.
                        if (inputParts.Contains(tp.PartType) || partForInput == tp) // it is ok to filter based on this - after partForInput has already been passed through the modified parts filter options in @GetPartForInput
                        {
                            if (tp != null && !result.Contains(tp))
                            {
                                result.Add(tp);
                            }
                        }
                    }
                    if (this._GetPartForInputShouldIncludePartsFromCurrentProcessorBackup && this.UndoActionBackup != null)
                    {
                        // This backup query is not limited to tooth t, so it repeats for each
                        // tooth; the Contains check keeps the result free of duplicates.
                        var partsInBackup = UndoActionBackup.GetPartsInThisBackupByType(inputParts);
                        foreach (ToothPart tpInBackup in partsInBackup)
                        {
                            if (!result.Contains(tpInBackup))
                            {
                                result.Add(tpInBackup);
                            }
                        }
                    }
                }
            }
            return result;
        }

        public virtual List<ToothPart> GetAllPartsForInput(Tooth t, bool getOnlyFirstPartOfTooth)
        {
            var result = new List<ToothPart>();
            if (t == null) { return result; }
            var partForInput = this.GetPartForInput(t);
            if (getOnlyFirstPartOfTooth)
            {
                if (partForInput != null && !result.Contains(partForInput))
                {
                    result.Add(partForInput);
                }
            }
            else
            {
                ToothPartTypeCollection toothPartTypeCollection = this.GetInputParts();
                foreach (ToothPart tp in t.Parts)
                {
                    if (toothPartTypeCollection.Contains(tp.PartType) || partForInput == tp)
                    {
                        if (tp != null && !result.Contains(tp))
                        {
                            result.Add(tp);
                        }
                    }
                }
                if (this._GetPartForInputShouldIncludePartsFromCurrentProcessorBackup && this.UndoActionBackup != null)
                {
                    var partsInBackup = UndoActionBackup.GetPartsInThisBackupByTypeForTooth(t, toothPartTypeCollection);
                    foreach (ToothPart tpInBackup in partsInBackup)
                    {
                        if (!result.Contains(tpInBackup))
                        {

                            result.Add(tpInBackup);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same shape as GetAllPartsForInput, but for modified types. It also drops parts for which
        /// IgnoreExistingPartToModifyInstance returns true.
        /// </summary>
        public virtual List<ToothPart> GetAllPartsToModify(bool getOnlyFirstPartOfTooth)
        {
            var result = new List<ToothPart>();
            var modifiedParts = this.GetModifiedParts();
            foreach (Tooth t in this.ApplicableTeeth)
            {
                var partToModify = this.GetPartToModify(t); // find possible instances from the backup that are already replaced by user defined versions!
                if (getOnlyFirstPartOfTooth)
                {
                    if (partToModify != null && !result.Contains(partToModify))
                    {
                        result.Add(partToModify);
                    }
                }
                else
                {
                    foreach (ToothPart tp in t.Parts)
                    {
                        if (modifiedParts.Contains(tp.PartType) || partToModify == tp)
                        {
                            if (tp != null && !result.Contains(tp))
                            {
                                if (this.IgnoreExistingPartToModifyInstance(tp) != true)
                                {
                                    result.Add(tp);
                                }
                            }
                        }
                    }
                    if (this._GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup && this.UndoActionBackup != null)
                    {
                        // augment with backup for e.g. render modes
                        var partsInBackup = UndoActionBackup.GetPartsInThisBackupByType(modifiedParts);
                        foreach (ToothPart tpInBackup in partsInBackup)
                        {
                            if (!result.Contains(tpInBackup))
                            {
                                if (this.IgnoreExistingPartToModifyInstance(tpInBackup) != true)
                                {
                                    result.Add(tpInBackup);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds parts of the indirectly modified types to the full modified list, applying the same
        /// ignore check. This lets mesh accelerators also cover parts that change as a side effect.
        /// </summary>
        public virtual List<ToothPart> GetAllPartsToModifyIncludingGetModifiedPartsIndirectly()
        {
            List<ToothPart> result = this.GetAllPartsToModify(getOnlyFirstPartOfTooth: false);

            var modifiedPartsIndirectly = this.GetModifiedPartsIndirectly();
            // Returns early to skip the per-tooth loop when nothing is modified indirectly.
            if (modifiedPartsIndirectly == null || modifiedPartsIndirectly.Count == 0) { return result; }
            foreach (Tooth t in this.ApplicableTeeth)
            {
                foreach (var tp in t.GetAllPartsByType(modifiedPartsIndirectly))
                {
                    if (tp != null && !result.Contains(tp))
                    {
                        if (this.IgnoreExistingPartToModifyInstance(tp) != true)
                        {
                            result.Add(tp);
                        }
                    }
                }
                if (this._GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup && this.UndoActionBackup != null)
                {
                    // augment with backup for e.g. render modes
                    var partsInBackup = UndoActionBackup.GetPartsInThisBackupByType(modifiedPartsIndirectly);
                    foreach (ToothPart tpInBackup in partsInBackup)
                    {
                        if (!result.Contains(tpInBackup))
                        {
                            if (this.IgnoreExistingPartToModifyInstance(tpInBackup) != true)
                            {
                                result.Add(tpInBackup);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Per-tooth variant. Unlike the all-teeth version, backup parts here skip the ignore
        /// check.
        /// </summary>
        public virtual List<ToothPart> GetAllPartsToModify(Tooth t, bool getOnlyFirstPartOfTooth)
        {
            var result = new List<ToothPart>();
            if (t == null) { return result; }
            var partToModify = this.GetPartToModify(t); // find possible instances from the backup that are already replaced by user defined versions!
            if (getOnlyFirstPartOfTooth)
            {
                if (partToModify != null && !result.Contains(partToModify))
                {
                    result.Add(partToModify);
                }
            }
            else
            {
                ToothPartTypeCollection modifiedParts = this.GetModifiedParts();
                foreach (ToothPart tp in t.Parts)
                {
                    if (modifiedParts.Contains(tp.PartType) || partToModify == tp)
                    {
                        if (tp != null && !result.Contains(tp))
                        {
                            if (this.IgnoreExistingPartToModifyInstance(tp) != true)
                            {
                                result.Add(tp);
                            }
                        }
                    }
                }
                if (this._GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup && this.UndoActionBackup != null)
                {
                    // augment with backup for e.g. render modes
                    var partsInBackup = UndoActionBackup.GetPartsInThisBackupByTypeForTooth(t, modifiedParts);
                    foreach (ToothPart tpInBackup in partsInBackup)
                    {
                        if (!result.Contains(tpInBackup))
                        {
                            result.Add(tpInBackup);
                        }
                    }
                }
            }
            return result;
        }


        // for parallel execution
        public int NumberOfMaximumThreadsIgnoringCPUCount { get { return m_NumberOfMaximumThreadsIgnoringCPUCount; } set { m_NumberOfMaximumThreadsIgnoringCPUCount = value; } }

        // helper function which are different for each tooth, in this form they can be called in parallel for each tooth
        public void LaunchFinalizeActionForTooth(object o) // helper function
        {
            // A non-Tooth argument becomes null and is passed on. Any exception from it is
            // reported with ToothNumber -1.
            Tooth t = o as Tooth;
            try
            {
                this.FinalizeActionForTooth(t);
            }
            catch (UserBreakException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                ErrorReporting.HandleException(ex, false, "Unexpected IProcessorException occurred in " + this.GetType()?.ToString() + ".LaunchFinalizeActionForTooth for ToothNumber=" + (t == null ? -1 : t.ToothNumber));
            }
        }

        public void LaunchUpdateActionForTooth(object o) // helper function
        {
            Tooth t = o as Tooth;
            try
            {
                this.UpdateActionForTooth(t);
            }
            catch (UserBreakException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                ErrorReporting.HandleException(ex, false, "Unexpected IProcessorException occurred in " + this.GetType()?.ToString() + ".LaunchUpdateActionForTooth for ToothNumber=" + (t == null ? -1 : t.ToothNumber));
            }

        }

        public void LaunchPrepareActionForTooth(object o) // helper function
        {
            Tooth t = o as Tooth;
            try
            {
                this.PrepareActionForTooth(t);
            }
            catch (UserBreakException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                ErrorReporting.HandleException(ex, false, "Unexpected IProcessorException occurred in " + this.GetType()?.ToString() + ".LaunchPrepareActionForTooth for ToothNumber=" + (t == null ? -1 : t.ToothNumber));
            }
        }

        protected string GetThreadNameForTooth(Tooth t) { return this.GetType().ToString() + "_" + t.ToothNumber.ToString(); }

        public void InitMeshAcceleratorsForModifiedParts()
        {
            InitMeshAcceleratorsForModifiedParts(includePartsInGetModifiedPartsIndirectly: true);
        }

        public void InitMeshAcceleratorsForModifiedParts(bool includePartsInGetModifiedPartsIndirectly)
        {
            // The default includes indirectly modified parts, so ray queries also work on parts
            // that change as a side effect.
            foreach (ToothPart tp in includePartsInGetModifiedPartsIndirectly ? this.GetAllPartsToModifyIncludingGetModifiedPartsIndirectly() : this.GetAllPartsToModify(false))
            {
                // Disposed parts are skipped, since backup parts in the list may already be gone.
                if (tp != null && !tp.IsDisposedViewerObject)
                {
                    if (Config.ApplicationSettings.DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLogInIProcessorInitMeshAcceleratorsForModifiedParts)
                    {
                        tp.DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLog();
                    }
                    tp.InitMeshAcceleratorsForRays();
                }
            }
        }


        public virtual bool IsAvailableInImplantPlanning
        { get { return false; } }
        public virtual bool IsAvailableInSurgicalGuideStandaloneMode // standalone also means: without a loaded case
        { get { return false; } }

        /// <summary>
        /// This is an overridable property, that allows to specify a custom
        /// </summary>
        public virtual string FinalizingText
        {
            get
            {
                Type t = this.GetType();
                string result = "";
                // Looks up a translation for the concrete type, then each base type up to
                // IProcessor, then the generic key. Null means no text.
                do
                {
                    if (ConfigBase.Translation.TryTranslate(t.ToString() + ".FinalizingText", ref result)) { return result; }
                    if (t == typeof(IProcessor)) { break; }
                    t = t.BaseType;
                } while (t != null);
                if (ConfigBase.Translation.TryTranslate("DentalProcessors.IProcessor.FinalizingText", ref result)) { return result; }
                return null;
            }
        }


        public virtual bool? WouldReattachExistingProcessorCallUndoAction() { return null; } // the WizardViewModel features some exclusion mechanism that may forbid running an undo-call if the result is not exactly the same as the currently attached undo backup, specific processors on specific prerequisits may changes this to true to force always an undo step, regardlessly if backups are considered the same like null-parts in backup should count 100% AND a difference in GetPartFromInput would cause change in the result

        /// <summary>
        /// For programmers only: runtime access to the current async settings
        /// </summary>
        public ProcessorAsyncSettings AsyncSettings { get { return m_asyncSettings; } }

        public ProcessorAsyncSettings RestoreTheseAsyncSettingsAfterToggle { get; private set; }

        /// <summary>
        /// For programmers only: restores the async settings stored before a toggle. If you don't know what this is for, DO NOT USE IT
        /// </summary>
        public void RestoreAsyncSettingsNow()
        {
            // If nothing was stored before a toggle, this sets the settings to null. The stored
            // value is used only once.
            this.m_asyncSettings = this.RestoreTheseAsyncSettingsAfterToggle;
            this.RestoreTheseAsyncSettingsAfterToggle = null;
        }

        public bool ProcessorMustRunInWizard // or ImplantPlanningMode only
        {
            get
            {
                // The attribute lookup is cached, since the processor type never changes.
                if (this._ProcessorMustRunInWizard == null)
                    this._ProcessorMustRunInWizard = ProcessorTypeMustRunInWizard(this.GetType());
                return (bool)(this._ProcessorMustRunInWizard);
            }
        }

        /// <summary>
        /// When ProcessorType has the attribute 'ProcessorMustRunInWizard'
        /// This property is a single source for ProcessorMustRunInWizard
        /// </summary>
        /// <param name="processorType"></param>
        /// <returns></returns>
        public static bool ProcessorTypeMustRunInWizard(Type processorType)
        {
            if (processorType == null) { throw new System.NullReferenceException("ProcessorType==null"); }
            // Inherited attributes count, so subclasses of a marked processor must also run in the
            // wizard.
            object[] customAttr = processorType.GetCustomAttributes(typeof(ProcessorMustRunInWizardAttribute), true);
            if (customAttr != null && customAttr.Length > 0) // normally <=1?!?! return true
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True if either rule forbids or disallows the pair, false only when both say no, and null
        /// when either is unknown or pargs has no type.
        /// </summary>
        public virtual bool? IsThisNewProcessorForbiddenToLaunchInParallel(ProcessorArgs pargs, bool checkBothDirections = true)
        {
            if (pargs == null || pargs.Type == null)
            {
                return null;
            }
            // scenario 1 (#MODEA):  this processor is the new one, pargs.Type is already running (as the someRunningProcessor), it must not run parallel to (as the new processor in the current position)
            var any = ProcessorMustNotRunParallelToThisProcessor.CheckProcessorMustNotRunParallelToThisProcessor(this.GetType(), this.Teeth, pargs.Type, pargs.Teeth, checkBothDirections);
            var isCompatible = ProcessorIsCompatibleWithTheseOtherProcessors.CheckProcessorMustNotRunParallelToThisProcessor(this.GetType(), this.Teeth, pargs.Type, pargs.Teeth, checkBothDirections);
            if (any == true || isCompatible == true) { return true; }
            if (any == false && isCompatible == false) { return false; }
            return null;
        }

        /// <summary>
        /// Opens the antagonist distance view once per jaw and run, unless Smile Design is open or
        /// bite splint rules block it. Returns the view that is open afterwards, if any.
        /// </summary>
        public UserControl AutoShowDistanceToAntagonistsIfRequired()
        {
            IDentalCADWindow dCADWnd = Application.Current.MainWindow as IDentalCADWindow;
            if (Config.ApplicationSettings.AutoShowDistanceToAntagonistsWithToothModels && !Config.ApplicationSettings.ImplantPlanningMode)
            {
                Jaw jaw = this.GetJaw();
                // This opens the view when it was never opened automatically, or when it was but
                // not in this run of the software.
                bool doIt = dCADWnd != null && jaw != null && (!jaw.DistanceToAntagonistOpenedAutomatically || !jaw.DistanceToAntagonistOpenedInCurrentSoftwareExecution);
                doIt = doIt && !dCADWnd.IsSmileDesignOpen;
                if (doIt && Config.ApplicationSettings.AutoShowDistanceToAntagonistsWithToothModels_DisableForBiteSplints && jaw != null)
                {
                    if (jaw.Teeth.Any(t => ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType)))
                    {
                        if (!Config.ApplicationSettings.AutoShowDistanceToAntagonistsWithToothModels_DisableForBiteSplints_UnlessRaisedBiteIsAppliedOrRealToothModelsAreModified)
                        {
                            doIt = false;
                        }
                        else if (!jaw.Teeth.Any(t => t.ReconstructionType == ReconstructionType.AntagonistBiteSplint && GetPartToModify(t) != null && (GetPartToModify(t).PartType == ToothPartType.Provisional || GetPartToModify(t).PartType == ToothPartType.Final)))
                        {
                            // antagonist bite splint but no dentures have been modified, check if raised bite has been applied
                            if (!jaw.AllParts.Any(tp => tp.GetMeshData_Matrix4("Articulator_RaisedBiteAfterBiteOpening") != null))
                            {
                                // no modifications - do not open automatically
                                doIt = false;
                            }
                        }
                    }
                }

                if (doIt)
                {
                    UserControl isCurrentlyOpen = dCADWnd.IsDistanceToAntagonistOpen();
                    UserControl result = dCADWnd.ShowDistanceToAntagonistsControlFromInterface(this, null);
                    // The flags are set only when a new control was opened, so a view the user
                    // already had open does not count as opened automatically.
                    if (result != null && result != isCurrentlyOpen && jaw != null)
                    {
                        jaw.DistanceToAntagonistOpenedAutomatically = true;
                        jaw.DistanceToAntagonistOpenedInCurrentSoftwareExecution = true;
                    }
                    return result;
                }
            }
            // When nothing is opened, this still reports the view that is currently open, so
            // callers get the same kind of result either way.
            return dCADWnd == null ? null : dCADWnd.IsDistanceToAntagonistOpen();
        }

        /// <summary>
        /// You can specify the favored interleaving processor
        /// </summary>
        /// <param name="favoredProcessor"></param>
        /// <param name="disfavoredProcessor"></param>
        public virtual void GetFavoredDisfavoredNextProcessors(out Type favoredProcessor, out Type disfavoredProcessor)
        {
            favoredProcessor = null;
            disfavoredProcessor = null;
        }


        public AsyncOperationWatchDog WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun => this.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun?.WatchDog;

        public void AsyncAwaitUpdateExistingRenderCopies()
        {
            this.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun?.UpdateExistingRenderCopies();
        }

        public void AsyncAwaitUpdateExistingRenderCopy(DentalData.ToothPart part)
        {
            this.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun?.UpdateExistingRenderCopy(part);
        }

        public void AsyncAwaitDestroyRenderCopyAndDisappearLockForPart(DentalData.ToothPart part)
        {
            this.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun?.DestroyRenderCopyAndDisappearLockForPart(part);
        }

        public static bool IsSmileDesignOpen => IProcessorControl.IsSmileDesignOpen;

        public static SmileDesignInterface CurrentSmileDesignInterface => IProcessorControl.CurrentSmileDesignInterface;
    }
}
