// Stand-in for the host program's DentalBaseDotNet.ToothSorter; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ToothSorter
    {
    }
}
