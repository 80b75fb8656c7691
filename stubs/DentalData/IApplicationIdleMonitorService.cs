// Stand-in for the host program's DentalData.IApplicationIdleMonitorService; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public interface IApplicationIdleMonitorService
    {
    }
}
