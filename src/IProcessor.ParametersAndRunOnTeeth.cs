/*
 * Reads and writes per-tooth construction parameters for this processor, merges them across
 * several teeth, decides which teeth the processor applies to, and runs work over teeth or other
 * objects on one or many threads. Every setter first maps the parameter through
 * DerivedProcessorConstructionParamName and registers it with EnsureParamIsInBackup before any
 * tooth value changes. GetApplicableTeeth runs each candidate tooth through the IsApplicableTooth
 * override or the reconstruction, part and implant filters and sets the processor priority.
 * PrepareAction stores the undo backup and marks the modified parts as used, which changes the
 * priority that later GetApplicableTeeth calls assign. The static RunOn and RunFunction helpers
 * all end in RunOnObjects, which picks the thread count and chooses inline or thread-pool
 * execution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using welnodor.Maintenance;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalServices;

namespace DentalHelperLib
{
    public partial class IProcessor : IIProcessor, IDisposable
    {
        #region render-independent Animation Parameter Access API


        /// <summary>
        /// A null value writes 0 to the tooth, unlike the list variants, which return without
        /// writing when given a null value.
        /// </summary>
        public virtual void SetParameterForTooth(Tooth t, ConstructionParam param, double? value)
        {
            // The parameter is remapped before the backup and the write so that both act on the
            // name this processor stores, not on the caller's name.
            param = DerivedProcessorConstructionParamName(param);
            // The parameter is registered with the backup for this tooth before its value changes.
            EnsureParamIsInBackup(param, new List<Tooth> { t });
            t.SetConstructionParam(param, value.GetValueOrDefault(0));
        }


        /// <summary>
        /// Same as the nullable overload, but the value is written as given.
        /// </summary>
        public virtual void SetParameterForTooth(Tooth t, ConstructionParam param, double value)
        {
            param = DerivedProcessorConstructionParamName(param);
            EnsureParamIsInBackup(param, new List<Tooth> { t });
            t.SetConstructionParam(param, value);
        }


        public virtual double? GetParameterForTooth(Tooth t, ConstructionParam param)
        {
            // Reads use the same mapping as the setters, so a value written through this class is
            // read back under the same key.
            param = DerivedProcessorConstructionParamName(param);
            return t.GetConstructionParam(param, false);
        }


        /// <summary>
        /// Writes one value to every tooth in ApplicableTeeth, but a null value leaves all teeth
        /// untouched.
        /// </summary>
        public virtual void SetCommonParameterForApplicableTeeth(ConstructionParam param, double? value)
        {
            if (!value.HasValue)
                return;
            param = DerivedProcessorConstructionParamName(param);
            // The backup covers the whole applicable set once, before any tooth in it is modified.
            EnsureParamIsInBackup(param, ApplicableTeeth);
            foreach (Tooth t in ApplicableTeeth)
                t.SetConstructionParam(param, value.GetValueOrDefault(0));
        }

        /// <summary>
        /// Writes the value to every tooth in ApplicableTeeth, with the same backup and mapping
        /// steps as the nullable overload.
        /// </summary>
        public virtual void SetCommonParameterForApplicableTeeth(ConstructionParam param, double value)
        {
            param = DerivedProcessorConstructionParamName(param);
            EnsureParamIsInBackup(param, ApplicableTeeth);
            foreach (Tooth t in ApplicableTeeth)
                t.SetConstructionParam(param, value);
        }

        /// <summary>
        /// The list parameter hides the ApplicableTeeth property, so only the teeth passed in are
        /// changed; a null list or a null value writes nothing.
        /// </summary>
        public void SetCommonParameterForTeeth(List<Tooth> ApplicableTeeth, ConstructionParam param, double? value)
        {
            if (ApplicableTeeth == null)
                return;
            if (!value.HasValue)
                return;
            param = DerivedProcessorConstructionParamName(param);
            EnsureParamIsInBackup(param, ApplicableTeeth);
            foreach (Tooth t in ApplicableTeeth)
                t.SetConstructionParam(param, value.GetValueOrDefault(0));
        }

        /// <summary>
        /// Like the nullable overload, but the value is always written when the list is not null.
        /// </summary>
        public void SetCommonParameterForTeeth(List<Tooth> ApplicableTeeth, ConstructionParam param, double value)
        {
            if (ApplicableTeeth == null)
                return;
            param = DerivedProcessorConstructionParamName(param);
            EnsureParamIsInBackup(param, ApplicableTeeth);
            foreach (Tooth t in ApplicableTeeth)
                t.SetConstructionParam(param, value);
        }

        /// <summary>
        /// Sets a per-tooth lower bound instead of the value itself, after the same mapping and
        /// backup steps.
        /// </summary>
        public void SetCommonParameterMinimumForTeeth(List<Tooth> ApplicableTeeth, ConstructionParam param, double value)
        {
            if (ApplicableTeeth == null)
                return;
            param = DerivedProcessorConstructionParamName(param);
            EnsureParamIsInBackup(param, ApplicableTeeth);
            foreach (Tooth t in ApplicableTeeth)
                t.SetConstructionParamMinimum(param, value);
        }

        /// <summary>
        /// Sets a per-tooth upper bound instead of the value itself, after the same mapping and
        /// backup steps.
        /// </summary>
        public void SetCommonParameterMaximumForTeeth(List<Tooth> ApplicableTeeth, ConstructionParam param, double value)
        {
            if (ApplicableTeeth == null)
                return;
            param = DerivedProcessorConstructionParamName(param);
            EnsureParamIsInBackup(param, ApplicableTeeth);
            foreach (Tooth t in ApplicableTeeth)
                t.SetConstructionParamMaximum(param, value);
        }


        /// <summary>
        /// Merges only the explicitly set values: the maximum for parameters listed as
        /// always-maximum, a signed min/max rule for NonTerminalCrownMargin, and the mean
        /// otherwise. NaN and infinite values are skipped, and the result is null when no tooth
        /// contributes. The parameter is used as given, with no remapping.
        /// </summary>
        public static double? GetCombinedParameterForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            // An empty list returns null before any combination rule runs.
            if (teeth.Count == 0)
                return null;

            if (ConstructionParamCollection.ParamsWhereCombinationIsAlwaysMaximum.Contains(param))
            {
                double? ResultMax = null;
                foreach (Tooth t in teeth)
                {
                    double? v = t.GetConstructionParamIfSet(param);
                    if (v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value))
                        if (!ResultMax.HasValue || v.Value > ResultMax.Value)
                            ResultMax = v;
                }
                return ResultMax;
            }
            // Example for NonTerminalCrownMargin: set values 0.1, -0.2 and 0.3 give min -0.2 and
            // max 0.3; the minimum is negative, so -0.2 is returned. With 0.1 and 0.3 the result
            // is 0.3.
            if (param == ConstructionParam.NonTerminalCrownMargin)
            {
                double? ResultMax = null;
                double? ResultMin = null;
                foreach (Tooth t in teeth)
                {
                    double? v = t.GetConstructionParamIfSet(param);
                    if (v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value))
                    {
                        if (!ResultMin.HasValue || v.Value < ResultMin.Value)
                            ResultMin = v.Value;
                        if (!ResultMax.HasValue || v.Value > ResultMax.Value)
                            ResultMax = v.Value;
                    }
                }
                // When no tooth has a usable value, ResultMin is null and GetValueOrDefault gives
                // 0, which is not negative, so the null ResultMax is returned.
                if (ResultMin.GetValueOrDefault(0) < 0) // negative values to indicate a target, prefer these values over positive equivalents
                    return ResultMin;
                return ResultMax;
            }

            // Mean of the finite set values. Example: 0.2, unset and 0.4 sum to 0.6 over a count
            // of 2, so the result is 0.3, and the unset tooth does not pull the mean down.
            double? Result = null;
            int ResultCount = 0;
            foreach (Tooth t in teeth)
            {
                double? v = t.GetConstructionParamIfSet(param);
                if (v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value))
                {
                    if (!Result.HasValue)
                        Result = v;
                    else
                        Result += v;
                    ResultCount++;
                }
            }
            if (Result.HasValue && ResultCount > 0)
                Result /= ResultCount;
            return Result;
        }



        /// <summary>
        /// Tries three sources in turn: the combination of explicitly set values, then a
        /// combination that also counts teeth without a set value, and finally the configured
        /// default for the parameter.
        /// </summary>
        public static double GetCombinedParameterForTeethOrDefaultValue(List<Tooth> teeth, ConstructionParam param)
        {
            double? Result = GetCombinedParameterForTeeth(teeth, param, assumeDefaultValueForEachToothWhereParamIsNotDefinedInDentalProject: false);
            // A NaN result from the first pass is treated as no result, so the method moves on to
            // the wider second pass.
            if (Result.HasValue && !double.IsNaN(Result.Value))
                return Result.Value;
            // The configured default is used only when the second pass also returns null, for
            // example on an empty list.
            return GetCombinedParameterForTeeth(teeth, param, assumeDefaultValueForEachToothWhereParamIsNotDefinedInDentalProject: true).GetValueOrDefault(Config.DefaultParameters[param]);
        }


        /// <summary>
        /// Same three combination rules as the two-argument overload, but the value used comes from
        /// GetConstructionParam. With the assume flag set, teeth without a set value still take
        /// part, using whatever GetConstructionParam yields for them. The last flag is passed
        /// through to both reads, so the same rules can run on the stored older values.
        /// </summary>
        public static double? GetCombinedParameterForTeeth(List<Tooth> teeth, ConstructionParam param, bool assumeDefaultValueForEachToothWhereParamIsNotDefinedInDentalProject, bool useOldStoredConstructionParam = false)
        {
            if (teeth.Count == 0)
                return null;

            if (ConstructionParamCollection.ParamsWhereCombinationIsAlwaysMaximum.Contains(param))
            {
                double? ResultMax = null;
                foreach (Tooth t in teeth)
                {
                    double? v = t.GetConstructionParamIfSet(param, useOldStoredConstructionParam);
                    // The IfSet read only decides whether the tooth takes part; the value that is
                    // tested and compared is the GetConstructionParam read.
                    if ((v.HasValue || assumeDefaultValueForEachToothWhereParamIsNotDefinedInDentalProject) && !double.IsNaN(t.GetConstructionParam(param, useOldStoredConstructionParam)) && !double.IsInfinity(t.GetConstructionParam(param, useOldStoredConstructionParam)))
                        if (!ResultMax.HasValue || t.GetConstructionParam(param, useOldStoredConstructionParam) > ResultMax.Value)
                            ResultMax = t.GetConstructionParam(param, useOldStoredConstructionParam);
                }
                return ResultMax;
            }
            if (param == ConstructionParam.NonTerminalCrownMargin)
            {
                double? ResultMax = null;
                double? ResultMin = null;
                foreach (Tooth t in teeth)
                {
                    double? v = t.GetConstructionParamIfSet(param, useOldStoredConstructionParam);
                    if ((v.HasValue || assumeDefaultValueForEachToothWhereParamIsNotDefinedInDentalProject) && !double.IsNaN(t.GetConstructionParam(param, useOldStoredConstructionParam)) && !double.IsInfinity(t.GetConstructionParam(param, useOldStoredConstructionParam)))
                    {
                        if (!ResultMin.HasValue || t.GetConstructionParam(param, useOldStoredConstructionParam) < ResultMin.Value)
                            ResultMin = t.GetConstructionParam(param, useOldStoredConstructionParam);
                        if (!ResultMax.HasValue || t.GetConstructionParam(param, useOldStoredConstructionParam) > ResultMax.Value)
                            ResultMax = t.GetConstructionParam(param, useOldStoredConstructionParam);
                    }
                }
                // This is the same sign rule as the first overload: a negative minimum is
                // preferred over the maximum.
                if (ResultMin.GetValueOrDefault(0) < 0) // negative values to indicate a target, prefer these values over positive equivalents
                    return ResultMin;
                return ResultMax;
            }

            double? Result = null;
            int ResultCount = 0;
            foreach (Tooth t in teeth)
            {
                double? v = t.GetConstructionParamIfSet(param, useOldStoredConstructionParam);
                // Without the assume flag, only teeth with a set value count toward both the sum
                // and the divisor of the mean.
                if ((v.HasValue || assumeDefaultValueForEachToothWhereParamIsNotDefinedInDentalProject) && !double.IsNaN(t.GetConstructionParam(param, useOldStoredConstructionParam)) && !double.IsInfinity(t.GetConstructionParam(param, useOldStoredConstructionParam)))
                {
                    if (!Result.HasValue)
                        Result = t.GetConstructionParam(param, useOldStoredConstructionParam);
                    else
                        Result += t.GetConstructionParam(param, useOldStoredConstructionParam);
                    ResultCount++;
                }
            }
            if (Result.HasValue && ResultCount > 0)
                Result /= ResultCount;
            return Result;
        }



        /// <summary>
        /// The parameter is mapped to this processor's stored name before the merge over
        /// ApplicableTeeth, unlike a direct call to the static overloads.
        /// </summary>
        public virtual double? GetCombinedParameterForApplicableTeeth(ConstructionParam param)
        {
            return GetCombinedParameterForTeeth(ApplicableTeeth, DerivedProcessorConstructionParamName(param));
        }

        /// <summary>
        /// Passes false for reading older stored values, so only current values are merged.
        /// </summary>
        public virtual double? GetCombinedParameterForApplicableTeeth(ConstructionParam param, bool assumeDefaultValueForEachToothWhereParamIsNotDefinedInDentalProject)
        {
            return GetCombinedParameterForTeeth(ApplicableTeeth, DerivedProcessorConstructionParamName(param), assumeDefaultValueForEachToothWhereParamIsNotDefinedInDentalProject, false);
        }

        /// <summary>
        /// Runs the set-values, all-teeth and configured-default fallback over ApplicableTeeth,
        /// with the parameter mapped first.
        /// </summary>
        public virtual Double GetCombinedParameterForTeethOrDefaultValue(ConstructionParam param)
        {
            return GetCombinedParameterForTeethOrDefaultValue(ApplicableTeeth, DerivedProcessorConstructionParamName(param));
        }


        /// <summary>
        /// Returns the smallest explicitly set value, or null when the list is empty or no tooth
        /// has the parameter set.
        /// </summary>
        public static double? GetLowestDefinedConstructionParameterForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            if (teeth.Count == 0)
                return null;

            double? Result = null;
            foreach (Tooth t in teeth)
            {
                double? v = t.GetConstructionParamIfSet(param);
                if (v.HasValue)
                    if (!Result.HasValue || v.Value < Result.Value)
                        Result = v;
            }
            return Result;
        }

        /// <summary>
        /// Double.MaxValue stands for "no value" here, so callers can pass the result to Math.Min
        /// without testing for null.
        /// </summary>
        public static double GetLowestDefinedConstructionParameterOrDefaultForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            if (teeth.Count == 0)
                return Double.MaxValue;


            // Every tooth contributes its value from GetConstructionParam, whether set or not, and
            // NaN values are dropped. DefaultIfEmpty guarantees Aggregate at least one element, so
            // all-NaN input yields Double.MaxValue instead of throwing.
            return teeth
                .Select(t => t.GetConstructionParam(param, false))
                .Where(v => !double.IsNaN(v))
                .DefaultIfEmpty(Double.MaxValue)
                .Aggregate((v1, v2) => Math.Min(v1, v2));
        }

        /// <summary>
        /// Despite the name, every tooth in ApplicableTeeth is checked, and true is returned when
        /// the part to modify for any of them is the very same object as tp.
        /// </summary>
        public bool ReferenceEqualsPartToModifyFirstOfTooth(ToothPart tp)
        {
            if (tp == null)
                return false;
            foreach (Tooth t in ApplicableTeeth)
                if(ReferenceEquals(GetPartToModify(t),  tp))
                {
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Uses the full list of parts to modify for each applicable tooth and its Contains check,
        /// instead of the single part and reference identity.
        /// </summary>
        public bool ReferenceEqualsPartToModifyAny(ToothPart tp)
        {
            if (tp == null)
                return false;
            foreach (Tooth t in ApplicableTeeth)
                if(GetAllPartsToModify(t, false).Contains(tp))
                    return true;
            return false;
        }
        #endregion

        #region Processor API from Designers
        // overriden in IProcessor derived classes
        // this quries whether a specific Tooth object fits the requirement for this processor or not using helper functions
        // if you override this, you normally want to call base.IsApplicableTooth before writing additional code that involves more complicated tests
        // IsApplicableTooth is queried by different function than the helper functions, so the Teeth property might not be up to date!
        public virtual bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }

        /// <summary>
        /// The default of true makes GetApplicableTeeth raise the priority for any tooth that has
        /// no part to modify; an override returning false keeps that tooth at priority 0.
        /// </summary>
        public virtual bool? UseHighPriorityIfNoModifiedPartIsNotPresent(Tooth t)
        {
            return true;
        }


        // overriden in IProcessor derived classes
        // this function may be overriden for optimization to return all teeth that are applicable with a single call as long as the IProcessor class does not require multiple passes
        // usage is optional, if not used, return an empty list
        // priority out parameter determines whether this processor runs before/after other processors
        // return teeth = tryTeeth if do not care about limiting the processor's tooth selection scope, then you can directly call IsApplicableTooth and do not have to override this function for this class
        public virtual List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // The jaw of the first tooth is used for every tooth below, so a missing jaw there
            // rejects the whole list.
            if (tryTeeth == null || tryTeeth.Count == 0 || tryTeeth[0].Jaw == null)
                return new List<Tooth>();

            // In implant planning mode the processor must be enabled for it. A jaw with a
            // precisely registered imported implant plan additionally requires the surgical-guide
            // standalone flag.
            if (Config.ApplicationSettings != null && Config.ApplicationSettings.ImplantPlanningMode)
            {
                if (!IsAvailableInImplantPlanning)
                    return new List<Tooth>();
                if (tryTeeth[0].Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration == true && !IsAvailableInSurgicalGuideStandaloneMode)
                    return new List<Tooth>();
            }

            Jaw jaw = tryTeeth[0].Jaw;

            // A processor that takes DICOM data as input needs at least one populated head scan on
            // the jaw, otherwise no tooth qualifies.
            if (DicomDataIsInputPart == true && (jaw.DicomHeadScans.Count == 0 || !jaw.DicomHeadScans[0].IsPopulated))
                return new List<Tooth>();

            List<Tooth> result = new List<Tooth>();
            ICollection<int> ExcludedTeeth = jaw.TreatmentPlanOptions?.ToothNumbersExcluded;
            // The priority starts at 0 and only rises through Math.Max, so the result is the
            // highest priority among accepted teeth.
            priority = 0;
            foreach (Tooth t in tryTeeth)
            {
                // && binds tighter than ||: a tooth without a valid number rejects the whole
                // selection if its number is 0 and zero is not allowed, or if it is a multidie and
                // multidies are not allowed.
                if (!t.HasValidToothNumber)
                    if (t.ToothNumber == 0 && !AllowZeroToothNumber || t.IsMultidie && !AllowMultiDie) // function does not support multidies at all (except for special multidie functions)
                    {
                        result.Clear();
                        priority = 0;
                        return result;
                    }

                // Teeth excluded by the treatment plan are skipped unless the focus-mode setting
                // is explicitly false; a null setting also skips them.
                if (ExcludedTeeth != null
                    && ExcludedTeeth.Contains(t.ToothNumber)
                    && DentalData.Config.ApplicationSettings.GroupSelectorSupportTreatmentOptionFocusMode != false)
                {
                    continue;
                }

                bool useHighPriority = false;
                // -1 means no priority chosen yet, so an override of IsApplicableTooth can set its
                // own priority through the ref argument.
                int currentprios = -1;
                var isApplicable = IsApplicableTooth(t, tryTeeth: tryTeeth, ref currentprios);
                // An override answer of true accepts the tooth without any filters below. False
                // rejects it, and null lets the generic rule-based checks decide.
                if (isApplicable == null || isApplicable == true)
                {
                    if (isApplicable == null)
                    {
                        // Each rule getter returning null means no restriction of that kind.
                        if (GetForbiddenReconstructionType() != null && GetForbiddenReconstructionType().Contains(t.ReconstructionType))
                            continue;
                        if (GetRequiredReconstructionType(t) != null && !GetRequiredReconstructionType(t).Contains(t.ReconstructionType))
                            continue;

                        bool PartTestOkay = true;
                        if (GetRequiredParts() != null)
                        {
                            foreach (ToothPartType tpt in GetRequiredParts())
                                if (t[tpt] == null)
                                {
                                    PartTestOkay = false;
                                    break;
                                }
                            if (!PartTestOkay)
                                continue;
                        }
                        if (GetForbiddenImplantTypes() != null && GetForbiddenImplantTypes().Contains(t.ImplantType)
                            || GetRequiredImplantTypes() != null && !GetRequiredImplantTypes().Contains(t.ImplantType))
                            continue;
                        // A tooth without an input part is still accepted when DICOM data serves
                        // as input and the jaw has head scans.
                        if (GetInputParts().Count > 0 && GetPartForInput(t) == null && (DicomDataIsInputPart == false || jaw.DicomHeadScans.Count == 0))
                            continue;

                        bool hasForbiddenPart = false;
                        foreach (ToothPartType tpt in GetForbiddenParts())
                            if (t[tpt] != null)
                            {
                                hasForbiddenPart = true;
                                break;
                            }
                        if (hasForbiddenPart)
                            continue;

                        // The high priority is used only when this processor type has not yet been
                        // used on the part to modify, which PrepareAction records through
                        // MarkProcessorUsed.
                        ToothPart PartToModify = GetPartToModify(t);
                        if (PartToModify != null)
                        {
                            if (PartToModify.GetProcessorsUsedCount(GetType()) == 0)
                                useHighPriority = true; // this is a function that uses HighPriority automatically if required
                        }
                        else
                        {
                            if (UseHighPriorityIfNoModifiedPartIsNotPresent(t) != false)
                                useHighPriority = true; // this is a function that uses HighPriority automatically if required
                        }
                    }

                    result.Add(t);
                    // If the override left -1, the priority becomes HighPriority (or -1, if that
                    // is larger) when useHighPriority is set, and 0 otherwise. A priority set by
                    // the override is kept as is.
                    if (currentprios < 0)
                        currentprios = useHighPriority ? Math.Max(currentprios, HighPriority) : 0;
                    priority = Math.Max(priority, currentprios);
                }
            }
            // While smile design is open, an incompatible processor returns an empty list and
            // priority 0, even after teeth were accepted.
            if (result != null && result.Count > 0 && IsSmileDesignOpen && !IsCompatibleWithSmileDesignOpen)
            {
                result.Clear();
                priority = 0;
                return result;
            }
            return result;
        }

        public virtual bool IsCompatibleWithSmileDesignOpen
        {
            get
            {
                // A non-null override flag takes precedence over the per-type definition.
                if (OverrideIsCompatibleWithSmileDesignOpenFlag != null)
                    return OverrideIsCompatibleWithSmileDesignOpenFlag.Value;
                return ProcessorIsCompatibleWithSmileDesignOpen.IsDefinedForProcessor(GetType());
            }
        }


        /// <summary>
        /// The default reports that the processor changes no construction parameters.
        /// </summary>
        public virtual ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return ConstructionParamCollection.None;
        }
        #endregion

        #region Run (on tooth/set of teeth) code
        protected void LogPrepareActionCall()
        {
            // The statistics key drops the namespace prefix and every "Processor" substring from
            // the type name; for example "DentalProcessors.CrownProcessor" becomes
            // "DPPrepare.Crown".
            ExoAppInfo.StatisticsLogUsage("DPPrepare." + GetType().ToString().Replace("DentalProcessors.", "").Replace("Processor", ""));

            // The session event records both tooth lists by their field values, writing "null" for
            // an unset list, so reading the log does not require the properties.
            DentalConfig.ErrorReporting.AddSessionEvent("Processor.PrepareAction(Type=" + GetType().ToString() + ", ApplicableTeeth=" + (m_ApplicableTeeth != null ? ToothList.ToothNumbersForFileNames(m_ApplicableTeeth) : "null") + ", Teeth=" + (m_teeth != null ? ToothList.ToothNumbersForFileNames(m_teeth) : "null") + ")");
        }



        /// <summary>
        /// The order matters: the exception state is reset and the backup is stored before
        /// MarkProcessorUsed and the per-tooth preparation change any tooth data.
        /// </summary>
        public virtual void PrepareAction()
        {
            using (new BenchmarkToken("IProcessor.PrepareAction(" + GetType().Name + ")"))
            {
                LogPrepareActionCall();
                ProcessorExceptionReset();

                UndoActionStoreBackup(false);

                MarkProcessorUsed();

                PrepareActionForTeeth();
            }
        }


        /// <summary>
        /// Marks this processor type on each applicable tooth's part to modify. Teeth without such
        /// a part are skipped.
        /// </summary>
        public virtual void MarkProcessorUsed()
        {
            foreach (Tooth t in ApplicableTeeth)
            {
                ToothPart tp = GetPartToModify(t);
                if (tp != null)
                    tp.SetProcessorsUsed(GetType());
            }
        }
        

        /// <summary>
        /// -1 lets RunOnObjects choose the thread count from the free threads.
        /// </summary>
        public static void RunOnTeeth(List<Tooth> teeth, ParameterizedThreadStart delegateToRunOnTeeth)
        {
            RunOnTeeth(teeth, delegateToRunOnTeeth, -1);
        }

        /// <summary>
        /// The teeth are copied into an object list to match the ParameterizedThreadStart
        /// signature. The neighbour-access lock stays held until every delegate has returned.
        /// </summary>
        public static void RunOnTeeth(List<Tooth> teeth, ParameterizedThreadStart delegateToRunOnTeeth, int NumberOfMaximumThreadsIgnoringCPUCount)
        {
            if (teeth == null)
                return;

            List<object> objects = new List<object>();
            foreach (Tooth t in teeth)
                objects.Add(t);

            // secure neighbours
            using (new SecureMultithreadedNeighborTeethAccessLock(teeth))
            {
                RunOnObjects(objects, delegateToRunOnTeeth, NumberOfMaximumThreadsIgnoringCPUCount);
            }
        }

        public static void RunOnTeeth(List<Tooth> teeth, Action<Tooth> delegateToRunOnTeeth)
        {
            RunOnTeeth(teeth, delegateToRunOnTeeth, -1);
        }

        public static void RunOnTeeth(List<Tooth> teeth, Action<Tooth> delegateToRunOnTeeth, int NumberOfMaximumThreadsIgnoringCPUCount)
        {
            // Adapts the typed action to ParameterizedThreadStart by casting each boxed argument
            // back to Tooth.
            RunOnTeeth(teeth, (ParameterizedThreadStart)delegate (object o) { delegateToRunOnTeeth((Tooth)o); }, NumberOfMaximumThreadsIgnoringCPUCount);
        }


        public static void RunOnObjects<T>(List<T> objects, ParameterizedThreadStart delegateToRunOnEachObject)
        {
            RunOnObjects(objects, delegateToRunOnEachObject, -1);
        }

        
        /// <summary>
        /// The thread count is worked out in steps. A configured maximum of 0 or less replaces the
        /// caller's value, and a positive one caps it. A count of 0 or 1, or at most one object,
        /// runs inline unless hang-detection avoidance is on. Otherwise a negative count becomes
        /// the free thread count, at least 1, and is clamped to the configured maximum but never
        /// below 1. Example: maximum 4, caller -1, 8 free threads: -1 is kept, then becomes 8, then
        /// is clamped to 4.
        /// </summary>
        public static void RunOnObjects<T>(List<T> objects, ParameterizedThreadStart delegateToRunOnEachObject, int NumberOfMaximumThreadsIgnoringCPUCount)
        {
            // Null or empty input, or a null delegate, returns before any lock is taken or the
            // error handler runs.
            if (objects == null || delegateToRunOnEachObject == null || objects.Count == 0)
                return;

            // we need to take a snapshot to ensure deletions do not affect the enumerator
            objects = new List<T>(objects);

            int numberOfMaximumThreadsIgnoringCPUCount = NumberOfMaximumThreadsIgnoringCPUCount;
            if (Config.ApplicationSettings.RunOnObjectsMaxThreadCount.HasValue)
            {
                if (Config.ApplicationSettings.RunOnObjectsMaxThreadCount.Value <= 0)
                    numberOfMaximumThreadsIgnoringCPUCount = Config.ApplicationSettings.RunOnObjectsMaxThreadCount.Value;
                else if (numberOfMaximumThreadsIgnoringCPUCount > Config.ApplicationSettings.RunOnObjectsMaxThreadCount.Value)
                    numberOfMaximumThreadsIgnoringCPUCount = Config.ApplicationSettings.RunOnObjectsMaxThreadCount.Value;
            }

            try
            {

                // rather run on one thread: extremely easy to track exceptions that happen only in the worker thread
                if (!ProcessorAvoidWindowsHangDetection)
                    if (numberOfMaximumThreadsIgnoringCPUCount == 0 || numberOfMaximumThreadsIgnoringCPUCount == 1 || objects.Count <= 1)
                    {
                        // for debugging, it is easier to track exceptions when we do not do native exceptio handling
                        if (DebugAllowRunCodeWithoutNativeExceptionHandling)
                        {
                            // Null entries are skipped on the inline path. The thread-block path
                            // below passes every entry.
                            foreach (var o in objects)
                                if (o != null)
                                    delegateToRunOnEachObject(o);
                        }
                        else
                            foreach (object o in objects)
                                if (o != null)
                                    DentalBaseNatives.RunWithNativeExceptionHandling(delegateToRunOnEachObject, o);
                        return;
                    }

                List<object> toothList = new List<object>();
                foreach (T t in objects)
                {
                    object t1 = t;
                    toothList.Add(t1);

                }

                if (numberOfMaximumThreadsIgnoringCPUCount < 0)
                    numberOfMaximumThreadsIgnoringCPUCount = Math.Max(1, ThreadPowerAcquiration.NumberOfFreeThreads);


                if (Config.ApplicationSettings.RunOnObjectsMaxThreadCount.HasValue)
                    numberOfMaximumThreadsIgnoringCPUCount = Math.Max(1, Math.Min(numberOfMaximumThreadsIgnoringCPUCount, Config.ApplicationSettings.RunOnObjectsMaxThreadCount.Value));

                // The whole multi-threaded run happens while the SpaceRulerLock is held.
                using (new SpaceRulerLock())
                {
                    ThreadPowerAcquiration.RunThreadBlock(delegateToRunOnEachObject, toothList, numberOfMaximumThreadsIgnoringCPUCount, ProcessorAvoidWindowsHangDetection,
                        Config.ApplicationSettings.ProcessorAvoidWindowsHangDetectionDoWPFRedraw ? new EventHandler(__internMessageLoopDelegate) : null);
                }
            }
            finally
            {
                // Runs after every path, including the early return and any exception, so errors
                // raised while the delegates ran are handled once here.
                Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
            }
        }


        /// <summary>
        /// Casts each boxed argument back to T, so the list must hold only T values.
        /// </summary>
        public static void RunActionOnObjects<T>(List<T> objects, Action<T> delegateToRunOnEachObject, int NumberOfMaximumThreadsIgnoringCPUCount)
        {
            if (delegateToRunOnEachObject == null) throw new ArgumentNullException("delegateToRunOnEachObject");
            RunOnObjects(
                objects,
                delegate (object teeth) { delegateToRunOnEachObject((T)teeth); },
                NumberOfMaximumThreadsIgnoringCPUCount);
        }


        public static void RunActionOnObjects<T>(List<T> objects, Action<T> delegateToRunOnEachObject)
        {
            if (delegateToRunOnEachObject == null) throw new ArgumentNullException("delegateToRunOnEachObject");
            RunOnObjects(
                objects,
                delegate (object teeth) { delegateToRunOnEachObject((T)teeth); });
        }


        /// <summary>
        /// Cancellation is checked before the run, before each object, and after the run. A
        /// UserBreakException from one object is swallowed so the others are not cut off, and the
        /// final check turns any pending cancellation into one UserBreakException for the caller.
        /// </summary>
        public static void RunActionOnObjectsWithCancellation<T>(List<T> objects, Action<T, AsyncOperationWatchDog> delegateToRunOnEachObject, AsyncOperationWatchDog watchDog)
        {
            if (delegateToRunOnEachObject == null) throw new ArgumentNullException("delegateToRunOnEachObject");
            if (watchDog != null && watchDog.CancellationPending)
                throw new UserBreakException();
            RunOnObjects(
                objects,
                delegate (object cur)
                {
                    if (watchDog != null && watchDog.CancellationPending)
                        return;
                    try
                    {
                        delegateToRunOnEachObject((T)cur, watchDog);
                    }
                    catch (UserBreakException)
                    {
                    }
                }
            );
            if (watchDog != null && watchDog.CancellationPending)
                throw new UserBreakException();
        }


        public static List<TResult> RunFunctionOnObjects<T, TResult>(List<T> objects, Func<T, TResult> delegateToRunOnEachObject)
        {
            if (delegateToRunOnEachObject == null) throw new ArgumentNullException("delegateToRunOnEachObject");

            // The result list is filled with defaults first, so worker threads can assign by index
            // without changing the list's size.
            List<TResult> resultList = new List<TResult>();
            List<KeyValuePair<int, T>> toothList = new List<KeyValuePair<int, T>>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Each object is paired with its index, so every result lands in the same position
                // as its input, whatever order the threads finish in.
                toothList.Add(new KeyValuePair<int, T>(i, objects[i])); // this is unnecssary when RunOnTeeth orders threads / ResultList, but currently, toothList has to have the same order as resultList
                resultList.Add(default(TResult));
            }

            // Exceptions are caught inside the delegate so that all objects are processed; only
            // the first collected one is rethrown afterwards. With several failures, which one is
            // first depends on thread timing.
            List<Exception> excs = new List<Exception>();
            RunOnObjects(
                toothList,
                delegate (object tt)
                {
                    KeyValuePair<int, T> kv = (KeyValuePair<int, T>)tt;

                    T t = kv.Value;
                    int i = kv.Key;

                    try
                    {
                        TResult r = delegateToRunOnEachObject(t);
                        lock (resultList)
                        {
                            resultList[i] = r;
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (excs)
                        {
                            excs.Add(ex);
                        }
                    }
                }
            );
            if (excs.Count != 0)
                throw excs[0];

            return resultList;
        }


        public static List<KeyValuePair<T, TResult>> RunFunctionOnObjectsPairedResult<T, TResult>(List<T> objects, Func<T, TResult> delegateToRunOnEachObject)
        {
            // The pairing relies on the results being in input order, which RunFunctionOnObjects
            // ensures through its index keys.
            List<TResult> result = RunFunctionOnObjects(objects, delegateToRunOnEachObject);
            if (result == null)
                return null;

            List<KeyValuePair<T, TResult>> pairedResult = new List<KeyValuePair<T, TResult>>();
            for (int i = 0; i < result.Count; i++)
                pairedResult.Add(new KeyValuePair<T, TResult>(objects[i], result[i]));
            return pairedResult;
        }


        public static List<TResult> RunFunctionOnObjects1<T1, TResult>(List<Tuple<T1>> objects, Func<T1, TResult> delegateToRunOnEachObject)
        {
            // Unpacks the one-item tuple so the delegate takes the plain value.
            return RunFunctionOnObjects(objects, (Tuple<T1> t) => delegateToRunOnEachObject(t.Item1));
        }


        /// <summary>
        /// Unpacks both tuple items into the two delegate arguments, with results in the same order
        /// as the tuples.
        /// </summary>
        public static List<TResult> RunFunctionOnObjects2<T1, T2, TResult>(List<Tuple<T1, T2>> objects, Func<T1, T2, TResult> delegateToRunOnEachObject)
        {
            return RunFunctionOnObjects(objects, (Tuple<T1, T2> t) => delegateToRunOnEachObject(t.Item1, t.Item2));
        }
        #endregion
    }
}
