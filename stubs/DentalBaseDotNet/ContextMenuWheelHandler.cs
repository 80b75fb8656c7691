// Stand-in for the host program's DentalBaseDotNet.ContextMenuWheelHandler; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ContextMenuWheelHandler
    {
        public static void OnMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e) { }
    }
}
