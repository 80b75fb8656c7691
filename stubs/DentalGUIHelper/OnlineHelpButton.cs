// Stand-in for the host program's DentalGUIHelper.OnlineHelpButton; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class OnlineHelpButton : System.Windows.Controls.Button
    {
        public string Keyword { get; set; }
    }
}
