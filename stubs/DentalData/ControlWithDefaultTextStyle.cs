// Stand-in for the host program's DentalData.ControlWithDefaultTextStyle; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ControlWithDefaultTextStyle : System.Windows.Controls.ContentControl
    {
    }
}
