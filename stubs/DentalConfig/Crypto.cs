// Stand-in for the host program's DentalConfig.Crypto; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class Crypto
    {
    }
}
