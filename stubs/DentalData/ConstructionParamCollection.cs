// Stand-in for the host program's DentalData.ConstructionParamCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstructionParamCollection
    {
    }
}
