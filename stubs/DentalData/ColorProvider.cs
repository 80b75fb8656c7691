// Stand-in for the host program's DentalData.ColorProvider; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ColorProvider
    {
    }
}
