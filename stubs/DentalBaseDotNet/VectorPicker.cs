// Stand-in for the host program's DentalBaseDotNet.VectorPicker; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class VectorPicker
    {
    }
}
