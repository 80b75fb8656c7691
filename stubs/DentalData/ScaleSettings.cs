// Stand-in for the host program's DentalData.ScaleSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ScaleSettings
    {
    }
}
