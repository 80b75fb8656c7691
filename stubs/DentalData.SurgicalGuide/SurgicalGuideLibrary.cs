// Stand-in for the host program's sleeve, kit and drill-protocol libraries (Config.SleeveLibrary, KitLibrary, ProtocolLibrary); it declares what DentalHelperLib uses of them.
namespace DentalData.SurgicalGuide
{
    public class SurgicalGuideLibrary
    {
        /// <summary>No library is installed here: nothing is found.</summary>
        public object GetLibraryItemFromIdentifier(string identifier) { return null; }
    }
}
