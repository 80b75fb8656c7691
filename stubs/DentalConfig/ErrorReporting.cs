// Stand-in for the host program's DentalConfig.ErrorReporting; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ErrorReporting
    {
        private static readonly System.Collections.Generic.List<string> _sessionEventLog = new System.Collections.Generic.List<string>();
        // The session's event log: a copy of the events added so far.
        public static System.Collections.Generic.List<string> SessionEventLog
        {
            get { lock (_sessionEventLog) { return new System.Collections.Generic.List<string>(_sessionEventLog); } }
        }
        public static void AddSessionEvent(string sessionEvent)
        {
            lock (_sessionEventLog) { _sessionEventLog.Add(sessionEvent); }
        }
        private static readonly System.Collections.Generic.Dictionary<string, string> _metaData = new System.Collections.Generic.Dictionary<string, string>();
        public static void AddMetaData(string key, string value) { lock (_metaData) { _metaData[key] = value; } }
        public static string GetMetaData(string key) { lock (_metaData) { string v; return _metaData.TryGetValue(key, out v) ? v : null; } }
        // Statistics are not collected here.
        public static System.Collections.Generic.Dictionary<string, uint> GetStatisticEvents(bool reset) { return new System.Collections.Generic.Dictionary<string, uint>(); }
        // The host's error report window: here the exception is added to the session event log.
        public static void HandleException(System.Exception exception, bool silent = false)
        {
            AddSessionEvent("HandleException(" + exception + ")");
        }
        public static System.Windows.Input.ICommand OnErrorReportingHardExitForUnitTestsCommand { get; set; }
    }
}
