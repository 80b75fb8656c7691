// Stand-in for the host program's DentalBaseDotNet.GetContextMenuStripContentEvent; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public delegate void GetContextMenuStripContentEvent(System.Windows.Forms.ToolStripItemCollection items, ObjectPartInfo partInfo);
}
