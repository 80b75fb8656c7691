// Stand-in for the host program's DentalGUIHelper.ValvoliaProgressBar; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ValvoliaProgressBar : System.Windows.Controls.ProgressBar
    {
    }
}
