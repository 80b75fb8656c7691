// Stand-in for the host program's DentalData.ConstructionInfoFileWriter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstructionInfoFileWriter
    {
    }
}
