// Stand-in for the host program's DentalData.OnViewerDrawingAfterFreformEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnViewerDrawingAfterFreformEvent(DentalBaseDotNet.Viewer viewer, DentalBaseDotNet.RetVal rvFreeform);
}
