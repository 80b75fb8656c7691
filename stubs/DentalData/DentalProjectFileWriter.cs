// Stand-in for the host program's DentalData.DentalProjectFileWriter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DentalProjectFileWriter
    {
    }
}
