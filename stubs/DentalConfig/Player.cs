// Stand-in for the host program's DentalConfig.Player; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class Player
    {
    }
}
