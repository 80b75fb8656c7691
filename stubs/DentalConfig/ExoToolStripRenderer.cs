// Stand-in for the host program's DentalConfig.ExoToolStripRenderer; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ExoToolStripRenderer : System.Windows.Forms.ToolStripProfessionalRenderer
    {
        public static ExoToolStripRenderer Instance { get; } = new ExoToolStripRenderer();
    }
}
