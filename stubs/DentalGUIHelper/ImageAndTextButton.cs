// Stand-in for the host's DentalGUIHelper.ImageAndTextButton: a WPF button of the host's GUI library that shows an image beside its text.
namespace DentalGUIHelper
{
    public class ImageAndTextButton : System.Windows.Controls.Button
    {
    }
}
