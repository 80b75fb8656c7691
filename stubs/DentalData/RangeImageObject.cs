// Stand-in for the host program's DentalData.RangeImageObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class RangeImageObject
    {
        public class ColorModelByDistancesParams { }
    }
}
