// Stand-in for the host program's DentalData.BinaryFormatterFactory; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class BinaryFormatterFactory
    {
    }
}
