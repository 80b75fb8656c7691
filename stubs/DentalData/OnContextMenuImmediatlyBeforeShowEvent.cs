// Stand-in for the host program's DentalData.OnContextMenuImmediatlyBeforeShowEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnContextMenuImmediatlyBeforeShowEvent(object sender, System.EventArgs e);
}
