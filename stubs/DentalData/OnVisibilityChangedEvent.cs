// Stand-in for the host program's DentalData.OnVisibilityChangedEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnVisibilityChangedEvent(DentalBaseDotNet.ViewerObject obj);
}
