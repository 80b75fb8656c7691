// Stand-in for the host program's welnodor.Maintenance.ExoAppInfo; it declares what DentalHelperLib uses of it.
namespace welnodor.Maintenance
{
    public class ExoAppInfo
    {
        public static void StatisticsLogUsage(string keyword) { }
        // Usage statistics: plain stand-in, nothing is logged.
    }
}
