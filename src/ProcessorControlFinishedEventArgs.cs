/*
 * Event data carrying a processor Type, fixed at construction through a readonly field.
 */
using System;

namespace DentalHelperLib
{
    public class ProcessorControlFinishedEventArgs : EventArgs
    {
        public readonly Type ProcessorType;

        public ProcessorControlFinishedEventArgs(Type processorType)
        {
            ProcessorType = processorType;
        }
    }
}
