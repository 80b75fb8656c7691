// Stand-in for the host program's DentalConfig.Utils.CRC32; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class CRC32
    {
    }
}
