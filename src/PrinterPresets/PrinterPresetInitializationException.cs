/*
 * Exception for printer preset setup failures, built from a message or by wrapping an underlying
 * exception under a fixed message.
 */
using System;

namespace DentalHelperLib.PrinterPresets
{
    internal class PrinterPresetInitializationException : Exception
    {
        public PrinterPresetInitializationException(string message) : base(message) { }
        public PrinterPresetInitializationException(Exception innerException) : base("Printer presets failed to initialize", innerException) { }
    }
}
