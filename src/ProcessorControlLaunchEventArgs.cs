/*
 * Event data with a processor view model and a reattach flag from the constructor; the hosting
 * control, window and ProcessorArgs stay null until assigned.
 */
using System;
using System.Windows;

namespace DentalHelperLib
{
    public class ProcessorControlLaunchEventArgs : EventArgs
    {


        public IProcessorViewModel Control;

        public bool IsReattached;
        
        public object HostingControl;

        public Window HostingWindow;

        public ProcessorArgs ProcessorArgs;

        public ProcessorControlLaunchEventArgs(IProcessorViewModel control, bool isReattached)
        {
            Control = control;
            IsReattached = isReattached;
        }
    }
}
