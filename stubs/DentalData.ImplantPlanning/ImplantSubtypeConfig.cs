// Stand-in for the host program's DentalData.ImplantPlanning.ImplantSubtypeConfig; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ImplantSubtypeConfig
    {
        public string DisplayInformation { get; set; }
    }
}
