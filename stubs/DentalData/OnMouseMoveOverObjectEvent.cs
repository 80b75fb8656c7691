// Stand-in for the host program's DentalData.OnMouseMoveOverObjectEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnMouseMoveOverObjectEvent(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull);
}
