// Stand-in for the host program's DentalData.OnContextMenuBeforePerformLayoutEvent; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnContextMenuBeforePerformLayoutEvent(object sender, System.Windows.Forms.ContextMenuStrip contextMenu, ref System.Drawing.Point pointWhereItWillBeShown, ref bool performLayoutHasBeenDoneByAnEventHandler);
}
