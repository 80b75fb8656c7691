// Stand-in for the host program's DentalConfig.SolverenToolStripRenderer; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class SolverenToolStripRenderer : System.Windows.Forms.ToolStripProfessionalRenderer
    {
        public static SolverenToolStripRenderer Instance { get; } = new SolverenToolStripRenderer();
        public static System.Drawing.Color GetResourceColor(string resourceName, string configName) { return System.Drawing.Color.Empty; }
        public void ApplyFontNonRecursive(System.Windows.Forms.ToolStripItem item, System.Windows.DpiScale? dpiScale, System.Collections.Generic.List<string> parentMenuItemNames) { }
        public void ApplyLayoutOnContextMenu(System.Windows.Forms.ToolStripItemCollection items, int padding, System.Drawing.Point? showPointOnScreen) { }
    }
}
