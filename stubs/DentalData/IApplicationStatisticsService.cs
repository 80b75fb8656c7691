// Stand-in for the host program's DentalData.IApplicationStatisticsService; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public interface IApplicationStatisticsService
    {
        void StatisticsLogUsage(string keyword);
    }
}
