// Stand-in for the host program's DentalData.OnMouseDownObjectEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnMouseDownObjectEvent(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull);
}
