// Stand-in for the host program's DentalData.OnContextMenuBeforePerformLayoutEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnContextMenuBeforePerformLayoutEvent(object sender, System.EventArgs e);
}
