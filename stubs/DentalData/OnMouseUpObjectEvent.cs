// Stand-in for the host program's DentalData.OnMouseUpObjectEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnMouseUpObjectEvent(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull);
}
