// Stand-in for the host program's DentalData.CustomViewTypes; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum CustomViewTypes
    {
        CustomSecondViewArea
    }
}
