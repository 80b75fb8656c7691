// Stand-in for the host program's DentalConfig.BorderedText (a text drawn with an outline, used as a legend mark in reports); it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class BorderedText : System.Windows.Controls.UserControl
    {
        public string Text { get; set; }
    }
}
