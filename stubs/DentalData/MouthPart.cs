// Stand-in for the host program's DentalData.MouthPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MouthPart
    {
    }
}
