// Stand-in for the host program's DentalData.ImplantConfig; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantConfig
    {
        public System.Drawing.Color SelectedReferenceColor { get; set; }
    }
}
