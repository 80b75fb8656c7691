// Stand-in for the host program's DentalData.OnContextMenuImmediatlyBeforeShowEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnContextMenuImmediatlyBeforeShowEvent(object sender, System.Windows.Forms.ContextMenuStrip contextMenu, ref System.Drawing.Point pointWhereItWillBeShown);
}
