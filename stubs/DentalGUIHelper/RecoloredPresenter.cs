// Stand-in for the host program's DentalGUIHelper.RecoloredPresenter (shows an icon recoloured to the theme); it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class RecoloredPresenter : System.Windows.Controls.ContentControl
    {
    }
}
