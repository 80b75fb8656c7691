// Stand-in for the host program's DentalData.MultiMessageBoxItemData; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxItemData
    {
    }
}
