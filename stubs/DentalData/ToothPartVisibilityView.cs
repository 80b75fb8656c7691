// Stand-in for the host program's DentalData.ToothPartVisibilityView; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPartVisibilityView
    {
    }
}
