// Stand-in for the host program's DentalData.IUIMessagingService; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class IUIMessagingService
    {
    }
}
