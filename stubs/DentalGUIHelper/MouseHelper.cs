// Stand-in for the host program's DentalGUIHelper.MouseHelper; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class MouseHelper
    {
        // Reads the current mouse buttons of the system.
        public static bool AnyOtherMouseButtonPressed() { return System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.None; }
    }
}
