// Stand-in for the host program's DentalData.OnViewerDrawingAfterFreformEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnViewerDrawingAfterFreformEvent(object sender, System.EventArgs e);
}
