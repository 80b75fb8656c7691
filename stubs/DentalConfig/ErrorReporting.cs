// Stand-in for the host program's DentalConfig.ErrorReporting; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ErrorReporting
    {
        // The session event log: events are kept in memory.
        public static System.Collections.Generic.List<string> SessionEventLog { get; } = new System.Collections.Generic.List<string>();
        public static void AddSessionEvent(string text) { lock (SessionEventLog) SessionEventLog.Add(text); }
        public static void HandleException(System.Exception exception, bool silent) { AddSessionEvent("Exception: " + exception?.Message); }
        // Meta data of the error reports: none is set here.
        public static string GetMetaData(string key) { return null; }
        public static void HandleException(System.Exception exception, bool silent, string details) { AddSessionEvent("Exception: " + exception?.Message + " (" + details + ")"); }
    }
}
