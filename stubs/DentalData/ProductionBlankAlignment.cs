// Stand-in for the host program's DentalData.ProductionBlankAlignment; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ProductionBlankAlignment
    {
    }
}
