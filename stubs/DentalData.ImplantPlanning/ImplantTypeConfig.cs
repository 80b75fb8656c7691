// Stand-in for the host program's DentalData.ImplantPlanning.ImplantTypeConfig; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
namespace DentalData.ImplantPlanning
{
    public class ImplantTypeConfig : IImplantLibraryEntry
    {
        public string DisplayInformation { get; set; }
        public List<ImplantSubtypeConfig> SubtypeConfig { get; } = new List<ImplantSubtypeConfig>();
        public void Add(ImplantSubtypeConfig subtypeConfig) { SubtypeConfig.Add(subtypeConfig); }
        public List<IImplantLibraryEntry> SubtypeEntries => SubtypeConfig.ConvertAll(t => (IImplantLibraryEntry)t);
        public bool IsOrContainsEntryWithRequiredParts(ToothPartType type) { return false; }
    }
}
