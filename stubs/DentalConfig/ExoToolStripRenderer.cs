// Stand-in for the host program's DentalConfig.ExoToolStripRenderer; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ExoToolStripRenderer : System.Windows.Forms.ToolStripProfessionalRenderer
    {
        public static System.Drawing.Font DefaultMenuItemFontHeadline { get; set; } = System.Drawing.SystemFonts.MenuFont;
        public static System.Drawing.Font DefaultMenuItemFontHeadlineBold { get; set; } = System.Drawing.SystemFonts.MenuFont;
        public class MenuItemHeadlineTag
        {
            public MenuItemHeadlineTag(bool isHeadline) { IsHeadline = isHeadline; }
            public bool IsHeadline { get; }
        }
        public static ExoToolStripRenderer Instance { get; } = new ExoToolStripRenderer();
    }
}
