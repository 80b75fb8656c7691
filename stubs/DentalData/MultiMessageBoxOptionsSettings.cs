// Stand-in for the host program's DentalData.MultiMessageBoxOptionsSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxOptionsSettings<T>
    {
    }
}
