// Stand-in for the host program's DentalConfig.ErrorReporting; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ErrorReporting
    {
        public static void AddSessionEvent(string text)
        {
        }
        public static DentalData.ExceptionObject HandleException(System.Exception exception, bool alertUser = true, bool for_statistics_only = false)
        {
            return new DentalData.ExceptionObject();
        }
    }
}
