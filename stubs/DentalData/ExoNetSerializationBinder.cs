// Stand-in for the host program's DentalData.ExoNetSerializationBinder; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ExoNetSerializationBinder
    {
    }
}
