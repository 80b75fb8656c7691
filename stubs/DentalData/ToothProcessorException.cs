// Stand-in for the host program's DentalData.ToothProcessorException; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothProcessorException : System.Exception
    {
        public ToothProcessorException(DentalProcessors.Models.Interface.IIProcessor processor) { Processor = processor; }
        public DentalProcessors.Models.Interface.IIProcessor Processor { get; }
        /// <summary>True once a tooth failed; set by whoever records the failure.</summary>
        public bool Error { get; set; }
        public string WhatWentWrong { get; set; }
        public System.Collections.Generic.List<Tooth> Teeth { get; } = new System.Collections.Generic.List<Tooth>();
        public System.Collections.Generic.List<string> Reasons { get; } = new System.Collections.Generic.List<string>();
        public ToothProcessorException() { }
    }
}
