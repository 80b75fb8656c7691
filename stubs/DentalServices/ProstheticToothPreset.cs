// Stand-in for the host program's DentalServices.ProstheticToothPreset; it declares what DentalHelperLib uses of it.
namespace DentalServices
{
    public class ProstheticToothPreset
    {
        public class ProductionBlankAlignment { }
    }
}
