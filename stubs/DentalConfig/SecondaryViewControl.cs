// Stand-in for the host program's DentalConfig.SecondaryViewControl; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class SecondaryViewControl
    {
    }
}
