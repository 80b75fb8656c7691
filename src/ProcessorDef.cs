/*
 * Defines the data passed when a processor is launched and the event-argument classes raised
 * around processor and control lifecycles. ProcessorArgs bundles the processor type, teeth and
 * optional part info, and works out whether the processor must run in a wizard. The other classes
 * carry the processor, its control, its type or a tool strip item collection to event handlers.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;
namespace DentalHelperLib
{
    public class ProcessorArgs
    {
        public Type Type;
        public List<Tooth> Teeth;
        public 	ObjectPartInfo 	PartInfo;
        public bool IgnoreProcessorLaunchCheckPossibility = false;

        /// <summary>
        /// Chains to the full constructor with a null PartInfo.
        /// </summary>
        public ProcessorArgs(Type procType, List<Tooth> theTeeth) : this(procType, theTeeth, null)    {    }

        public ProcessorArgs(Type procType, List<Tooth> theTeeth, ObjectPartInfo PartInfo)
        {
 			Type = procType;
 			Teeth = theTeeth;
            this.PartInfo = PartInfo;
        }
        

        /// <summary>
        /// Null means no override has been set, so the getter asks
        /// IProcessor.ProcessorTypeMustRunInWizard(Type) on every read; once the setter assigns a
        /// value, that value wins and cannot be set back to null.
        /// </summary>
        private bool? _ProcessorMustRunInWizard = null;
        public bool ProcessorMustRunInWizard
        {
            get => _ProcessorMustRunInWizard is null ? IProcessor.ProcessorTypeMustRunInWizard(Type) : _ProcessorMustRunInWizard.Value;

            set => _ProcessorMustRunInWizard = value; 
        }

        public bool? CurrentProcessorIsRunningInWizard { get; set; }
        
        public bool WasForcedIntoWizard { get; set; }
    }

    public class ProcessorLaunchEventArgs : EventArgs
    {
        public IProcessor Processor;
    
        /// <summary>
        /// True if launching, false if closing.
        /// </summary>
        public bool IsStarting;

        public ProcessorLaunchEventArgs(IProcessor processor, bool isStarting)
        {
            Processor = processor;
            IsStarting = isStarting;
        }
    }

    public class RootMenuEventArgs : EventArgs
    {
        public System.Windows.Forms.ToolStripItemCollection MenuToAddItemsTo;
        public RootMenuEventArgs(System.Windows.Forms.ToolStripItemCollection menu)
        {
            MenuToAddItemsTo = menu;
        }
    }

    public class ProcessorControlLaunchEventArgs : EventArgs
    {
        public IProcessorControl Control;
        public bool IsReattached;

        public object HostingControl;

        public System.Windows.Window HostingWindow;

        public ProcessorArgs ProcessorArgs;

        /// <summary>
        /// HostingControl, HostingWindow and ProcessorArgs stay null here and must be assigned
        /// separately.
        /// </summary>
        public ProcessorControlLaunchEventArgs(IProcessorControl control, bool isReattached)
        {
            Control = control;
            IsReattached = isReattached;
        }
    }

    public class ProcessorControlFinishedEventArgs : EventArgs
    {
        public readonly Type ProcessorType;

        public ProcessorControlFinishedEventArgs(Type processorType)
        {
			ProcessorType = processorType;
        }
    }

}
