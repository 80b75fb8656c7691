// Stand-in for the host program's DentalData.ImplantLibraryFilter; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class ImplantLibraryFilter
    {
        public static IEnumerable<IImplantLibraryEntry> CompatibleFilter(ImplantConfig config, IEnumerable<IImplantLibraryEntry> entries) { return new List<IImplantLibraryEntry>(); }
        public static bool SelectedIsCompatible(ImplantConfig config, ImplantConfig other, bool isAbutment = false) { return false; }
    }
}
