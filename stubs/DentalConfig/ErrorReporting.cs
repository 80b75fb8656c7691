// Stand-in for the host program's DentalConfig.ErrorReporting; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ErrorReporting
    {
        public static void AddSessionEvent(string message) { }
        public static void HandleException(System.Exception exception, bool showDialog = false, string additionalInformation = null) { }
    }
}
