/*
 * Event data pairing an IProcessor with an IsStarting flag, both public fields set by the
 * constructor.
 */
using System;

namespace DentalHelperLib
{
    public class ProcessorLaunchEventArgs : EventArgs
    {
        public IProcessor Processor;
        public bool IsStarting;

        public ProcessorLaunchEventArgs(IProcessor processor, bool isStarting)
        {
            Processor = processor;
            IsStarting = isStarting;
        }
    }
}
