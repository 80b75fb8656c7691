/*
 * Copies settings from XML processor list entries onto processor instances. The first overload
 * finds the entry for a processor's runtime type in a named list file and passes it to the second
 * overload. That file is read from the application's config directory and cached per file name.
 * The second overload writes the advanced and visibility flags, the tooth reduction plan fields
 * and _HighPriorityDefault.
 */
using DentalConfig;
using DentalData;
using DentalProcessors.Models.Interface;
using DentalProcessors.Models.Interface.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DentalHelperLib
{
    internal class SetProcessorInfoService : ISetProcessorInfoService
    {
        /// <summary>
        /// Keyed by the file name as passed, not by the combined path. Entries live as long as the
        /// service, so later edits to a file are not picked up.
        /// </summary>
        private readonly Dictionary<string, List<DentalProcessorInfo>> _cachedProcessorInfos = new Dictionary<string, List<DentalProcessorInfo>>();

        public void ApplyProcessorInfo(IIProcessor processor, string configFileName, int? overrideHighPriorityWithThis = null)
        {
            if (!(processor is IProcessor legacyDentalProcessor))
            {
                return; // classes that represent processors must/should/... implement IProcessor
            }

            var info = this.GetProcessorInfo(legacyDentalProcessor.GetType(), configFileName);
            // A processor type with no matching entry is left untouched.
            if (info == null)
            {
                return;
            }
            this.ApplyProcessorInfo(legacyDentalProcessor, info, overrideHighPriorityWithThis);
        }

        public void ApplyProcessorInfo(IIProcessor processor, object info, int? overrideHighPriorityWithThis = null)
        {
            // Unlike the lookup overload, a wrong processor or info type throws here instead of
            // returning quietly.
            if (!(processor is IProcessor legacyDentalProcessor) ||
                !(info is DentalProcessorInfo procInfo)
                )
            {
                throw new ArgumentException();
            }
            legacyDentalProcessor.IsAdvanced = procInfo.IsAdvanced;
            legacyDentalProcessor.ToothReductionPlanGroupRow = procInfo.ToothReductionPlanGroupRow;
            legacyDentalProcessor.ToothReductionPlanGroupColumn = procInfo.ToothReductionPlanGroupColumn;
            legacyDentalProcessor.ToothReductionPlanRestorativeType = procInfo.ToothReductionPlanRestorativeType;
            legacyDentalProcessor.ShowOnlyIfHighPriority = procInfo.ShowOnlyIfHighPriority;
            // Only a null flag is filled, so a value the processor already holds is kept.
            if (legacyDentalProcessor.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable == null)
            {
                legacyDentalProcessor.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = procInfo.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable;
            }
            // For example, a null override and an entry without a Priority element give 999999999,
            // while an override of 5 gives 5 whatever the file says.
            legacyDentalProcessor._HighPriorityDefault = overrideHighPriorityWithThis ?? procInfo.Priority;
        }

        private DentalProcessorInfo GetProcessorInfo(Type type, string configFileName)
        {
            List<DentalProcessorInfo> procInfos;
            // A failing File.OpenRead or deserialization throws out of this method and caches
            // nothing, so the next call tries again.
            if (!this._cachedProcessorInfos.TryGetValue(configFileName, out procInfos))
            {
                using (var readStream = File.OpenRead(Path.Combine(DentalData.Config.ApplicationSettings.ConfigDir, configFileName)))
                {
                    procInfos = (List<DentalProcessorInfo>)ConfigBase.GetXmlSerializer(typeof(DentalProcessorInfoList)).Deserialize(readStream);
                    this._cachedProcessorInfos[configFileName] = procInfos;
                }
            }

            if (procInfos == null)
            {
                return null;
            }

            // Each entry's Type is resolved anew on every comparison and must equal the
            // processor's runtime type exactly; the first match wins.
            return procInfos.FirstOrDefault(i => i.Type == type);
        }
    }
}
