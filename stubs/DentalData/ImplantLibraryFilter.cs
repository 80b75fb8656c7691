// Stand-in for the host program's DentalData.ImplantLibraryFilter; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class ImplantLibraryFilter
    {
        public static IEnumerable<IImplantLibraryEntry> CompatibleFilter(ImplantConfig config, IEnumerable<IImplantLibraryEntry> entries) { return new List<IImplantLibraryEntry>(); }
        /// <summary>True when the other config is among those the config was given as compatible; the abutment flag is not evaluated here.</summary>
        public static bool SelectedIsCompatible(ImplantConfig config, ImplantConfig other, bool isAbutment = false) { return config != null && other != null && config.CompatibleImplantConfigs.Contains(other); }
    }
}
