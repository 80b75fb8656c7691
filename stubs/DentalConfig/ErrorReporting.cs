// Stand-in for the host program's DentalConfig.ErrorReporting; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ErrorReporting
    {
        // Error reports of the host: written to the trace here.
        public static void HandleException(System.Exception e, bool showToUser = true, string message = null)
        {
            System.Diagnostics.Trace.WriteLine((message ?? "") + " " + e);
        }
        public static void AddSessionEvent(string sessionEvent)
        {
            System.Diagnostics.Trace.WriteLine(sessionEvent);
        }
        public static System.Collections.Generic.Dictionary<string, string> MetaData { get; } = new System.Collections.Generic.Dictionary<string, string>();
        public static void AddMetaData(string key, string value, bool overwrite)
        {
            if (overwrite || !MetaData.ContainsKey(key))
                MetaData[key] = value;
        }
    }
}
