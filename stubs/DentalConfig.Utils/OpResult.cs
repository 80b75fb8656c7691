// Stand-in for the host program's DentalConfig.Utils.OpResult; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class OpResult<T>
    {
    }
}
