// Stand-in for the host program's DentalData.IgnoreTypeInSerialization; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class IgnoreTypeInSerialization
    {
    }
}
