// Stand-in for the host program's DentalConfig.DisposableAction; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class DisposableAction
    {
    }
}
