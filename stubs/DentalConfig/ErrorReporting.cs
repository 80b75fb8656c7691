// Stand-in for the host program's DentalConfig.ErrorReporting; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ErrorReporting
    {
        public static void AddMetaData(string key, string value) { }
        public static void AddSessionEvent(string text) { }
        public static void HandleException(System.Exception ex) { }
    }
}
