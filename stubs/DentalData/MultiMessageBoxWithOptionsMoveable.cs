// Stand-in for the host program's DentalData.MultiMessageBoxWithOptionsMoveable; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxWithOptionsMoveable
    {
    }
}
