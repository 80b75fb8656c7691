// Stand-in for the host program's DentalData.ToothPartTypeCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPartTypeCollection
    {
    }
}
