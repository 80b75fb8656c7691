// Stand-in for the host program's DentalConfig.ErrorReporting; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ErrorReporting
    {
        public static void HandleException(System.Exception exception, bool writeToLogOnly = false) { }
        public static void AddMetaData(string key, string value) { }
        public static void AddSessionEvent(string sessionEvent) { }
        public static string SessionEventLogString { get; set; } = "";
    }
}
