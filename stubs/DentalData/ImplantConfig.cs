// Stand-in for the host program's DentalData.ImplantConfig; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantConfig
    {
        public string DisplayInformationDescriptorForSelected { get; set; }

        public DentalData.ImplantPlanning.ImplantLibraryEntry SelectedLibraryEntry { get; set; }

        public DentalData.ImplantPlanning.ImplantTypeConfig SelectedType { get; set; }

        public DentalData.ImplantPlanning.ImplantSubtypeConfig SelectedSubtype { get; set; }

        public System.Drawing.Color SelectedReferenceColor { get; set; }
    }
}
