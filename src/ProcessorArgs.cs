/*
 * Holds the inputs for launching a processor: its Type, the teeth it applies to, optional part
 * info and wizard-related flags. Whether the processor must run in a wizard comes from
 * ProcessorTypeMustRunInWizard(Type) until the setter stores an explicit value.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using static DentalHelperLib.IProcessor;

namespace DentalHelperLib
{
    public class ProcessorArgs
    {
        public Type Type;
        public List<Tooth> Teeth;
        public ObjectPartInfo PartInfo;
        public bool IgnoreProcessorLaunchCheckPossibility;
        private bool? _ProcessorMustRunInWizard;

        public Action<IProcessor> ExecuteThisFunctionOnProcessorBeforeExecutingTheProcessor = null;

        /// <summary>
        /// Chains to the full constructor with null part info.
        /// </summary>
        public ProcessorArgs(Type procType, List<Tooth> theTeeth) : this(procType, theTeeth, null)
        {
        }

        public ProcessorArgs(Type procType, List<Tooth> theTeeth, ObjectPartInfo PartInfo)
        {

            Type = procType;
            Teeth = theTeeth;
            this.PartInfo = PartInfo;
        }

        public bool ProcessorMustRunInWizard
        {
            get
            {
                // An explicitly set value, including false, takes priority over the type-based
                // default, which is recomputed from the current Type on each read.
                if (_ProcessorMustRunInWizard.HasValue)
                {
                    return _ProcessorMustRunInWizard.Value;
                }
                else
                {
                    return ProcessorTypeMustRunInWizard(Type);
                }
            }
            set
            {
                _ProcessorMustRunInWizard = value;
            }
        }

        public bool? CurrentProcessorIsRunningInWizard { get; set; }

        public bool WasForcedIntoWizard { get; set; }
    }
}
