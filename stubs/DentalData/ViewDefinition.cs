// Stand-in for the host program's DentalData.ViewDefinition; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ViewDefinition
    {
    }
}
