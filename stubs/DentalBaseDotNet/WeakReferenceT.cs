// Stand-in for the host program's DentalBaseDotNet.WeakReferenceT; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class WeakReferenceT<T>
    {
    }
}
