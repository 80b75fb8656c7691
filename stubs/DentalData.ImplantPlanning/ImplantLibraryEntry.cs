// Stand-in for the host program's DentalData.ImplantPlanning.ImplantLibraryEntry; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ImplantLibraryEntry
    {
        public string DisplayInformation { get; set; }
    }
}
