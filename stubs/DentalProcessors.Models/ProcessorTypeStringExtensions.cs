// Stand-in for the host program's type-name helpers of DentalProcessors.Models; it declares what DentalHelperLib uses of it.
namespace DentalProcessors.Models
{
    public static class ProcessorTypeStringExtensions
    {
        /// <summary>"DentalProcessors.X" becomes "DentalProcessors.Models.X"; a name already in Models is kept.</summary>
        public static string AddModelsToTypeString(this string typeName)
        {
            if (typeName == null || typeName.StartsWith("DentalProcessors.Models."))
                return typeName;
            return typeName.StartsWith("DentalProcessors.") ? "DentalProcessors.Models." + typeName.Substring("DentalProcessors.".Length) : typeName;
        }

        /// <summary>"DentalProcessors.Models.X" becomes "DentalProcessors.X".</summary>
        public static string StripModelsFromTypeString(this string typeName)
        {
            if (typeName == null || !typeName.StartsWith("DentalProcessors.Models."))
                return typeName;
            return "DentalProcessors." + typeName.Substring("DentalProcessors.Models.".Length);
        }
    }
}
