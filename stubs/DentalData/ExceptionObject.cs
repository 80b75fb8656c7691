// Stand-in for the host program's DentalData.ExceptionObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ExceptionObject
    {
    }
}
