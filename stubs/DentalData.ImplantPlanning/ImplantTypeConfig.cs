// Stand-in for the host program's DentalData.ImplantPlanning.ImplantTypeConfig; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ImplantTypeConfig
    {
        public string DisplayInformation { get; set; }
    }
}
