// Stand-in for the host program's DentalData.ImplantLibrary; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class ImplantLibrary
    {
        /// <summary>The configs of the installed libraries; a caller puts them here.</summary>
        public static List<ImplantConfig> AvailableImplantConfigs { get; } = new List<ImplantConfig>();
        /// <summary>The installed config with this CAM descriptor, or null.</summary>
        public static ImplantConfig CAMDescriptorForSelectedToImplantConfig(string camDescriptor) { return AvailableImplantConfigs.Find(c => c.CAMDescriptorForSelected == camDescriptor); }
        /// <summary>The installed config with the same CAM descriptor, or null; the imprecise flag is not evaluated here.</summary>
        public static ImplantConfig FindAvailableImplantConfig(ImplantConfig config, bool imprecise) { return config == null ? null : AvailableImplantConfigs.Find(c => c.CAMDescriptorForSelected == config.CAMDescriptorForSelected); }
        public static string LibDir { get; set; }
        public static List<DentalData.ImplantPlanning.ImplantLibraryEntry> ProstheticEntries { get; set; } = new List<DentalData.ImplantPlanning.ImplantLibraryEntry>();
    }
}
