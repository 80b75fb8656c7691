// Stand-in for the host program's extension that names a processor type as a string (translation keys, statistics); it gives the type's full name.
namespace DentalData
{
    public static class ProcessorTypeStringExtensions
    {
        public static string ToNormalizedProcessorTypeString(this DentalProcessors.Models.Interface.IIProcessor processor) { return processor.GetType().FullName; }
    }
}
