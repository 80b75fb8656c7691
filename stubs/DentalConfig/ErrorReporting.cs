// Stand-in for the host program's DentalConfig.ErrorReporting; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ErrorReporting
    {
        public static DentalData.ExceptionObject HandleException(System.Exception exception, bool writeToLogOnly = false, bool showDialog = true, bool alertUser = true, bool for_statistics_only = false) { return new DentalData.ExceptionObject(); }
        public static void AddMetaData(string key, string value) { MetaData[key] = value; }
        public static string SessionEventLogString { get; set; } = "";
        public static System.Collections.Generic.List<string> SessionEventLog { get; } = new System.Collections.Generic.List<string>();

        public static System.Collections.Generic.Dictionary<string, string> MetaData { get; } = new System.Collections.Generic.Dictionary<string, string>();

        public static void AddSessionEvent(string sessionEvent)
        {
            SessionEventLog.Add(sessionEvent);
        }

        public static string GetMetaData(string key)
        {
            return MetaData.TryGetValue(key, out string value) ? value : null;
        }

        public static void HandleException(System.Exception exception, bool writeToLogOnly, string details) { AddSessionEvent("Exception: " + exception?.Message + " (" + details + ")"); }
        public static void HandleException(System.Exception ex) { }
        public static void AddMetaData(string key, string value, bool overwrite)
        {
            if (overwrite || !MetaData.ContainsKey(key))
                MetaData[key] = value;
        }
        // Statistics are not collected here.
        public static System.Collections.Generic.Dictionary<string, uint> GetStatisticEvents(bool reset) { return new System.Collections.Generic.Dictionary<string, uint>(); }
        public static System.Windows.Input.ICommand OnErrorReportingHardExitForUnitTestsCommand { get; set; }
        public static bool IsExceptionHandlingRunningNow { get; set; }
    }
}
