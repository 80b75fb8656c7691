// Stand-in for the host program's DentalConfig.ArticulatorEventArgs; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ArticulatorEventArgs : System.EventArgs
    {
    }
}
