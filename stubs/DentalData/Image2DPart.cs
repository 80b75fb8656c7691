// Stand-in for the host program's DentalData.Image2DPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Image2DPart
    {
    }
}
