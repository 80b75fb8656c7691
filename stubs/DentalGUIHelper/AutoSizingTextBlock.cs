// Stand-in for the host program's DentalGUIHelper.System.Windows.Controls.TextBlock; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class AutoSizingTextBlock : System.Windows.Controls.TextBlock
    {
    }
}
