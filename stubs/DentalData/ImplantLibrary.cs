// Stand-in for the host program's DentalData.ImplantLibrary; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class ImplantLibrary
    {
        public static ImplantConfig CAMDescriptorForSelectedToImplantConfig(string camDescriptor) { return null; }
        public static ImplantConfig FindAvailableImplantConfig(ImplantConfig config, bool imprecise) { return null; }
        public static string LibDir { get; set; }
        public static List<DentalData.ImplantPlanning.ImplantLibraryEntry> ProstheticEntries { get; set; } = new List<DentalData.ImplantPlanning.ImplantLibraryEntry>();
    }
}
