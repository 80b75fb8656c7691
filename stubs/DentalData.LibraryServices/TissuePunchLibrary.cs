// Stand-in for the host program's DentalData.LibraryServices.TissuePunchLibrary; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryServices
{
    public class TissuePunchLibrary
    {
        public TissuePunchLibrary(DentalData.SurgicalGuide.SurgicalGuideLibrary kitLibrary)
        {
            KitLibrary = kitLibrary;
        }

        /// <summary>The kit components of the library by identifier; a caller puts them here.</summary>
        public System.Collections.Generic.Dictionary<string, DentalData.SurgicalGuide.ISurgicalKitComponent> Items { get; } = new System.Collections.Generic.Dictionary<string, DentalData.SurgicalGuide.ISurgicalKitComponent>();

        public DentalData.SurgicalGuide.SurgicalGuideLibrary KitLibrary { get; }

        public DentalData.SurgicalGuide.ISurgicalKitComponent GetLibraryItemFromIdentifier(string identifier)
        {
            return identifier != null && Items.TryGetValue(identifier, out var item) ? item : null;
        }
    }
}
