// Stand-in for the host program's DentalData.ImplantConfig; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantConfig
    {
        public string DisplayInformationDescriptorForSelected { get; set; }
    }
}
