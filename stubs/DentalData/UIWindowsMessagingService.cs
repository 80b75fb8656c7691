// Stand-in for the host program's DentalData.UIWindowsMessagingService; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class UIWindowsMessagingService
    {
    }
}
