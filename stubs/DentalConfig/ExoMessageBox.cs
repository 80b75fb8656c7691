// Stand-in for the host program's DentalConfig.ExoMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ExoMessageBox
    {
        // Message boxes of the host: written to the trace and kept for whoever asks.
        public static System.Collections.Generic.List<string> ShownMessages { get; } = new System.Collections.Generic.List<string>();
        public static void Show(string message)
        {
            ShownMessages.Add(message);
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
