// Stand-in for the host program's DentalData.UIWindowsMessagingService; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class UIWindowsMessagingService : IUIMessagingService
    {
        // The host's message boxes (UI): nothing is shown here, so nobody confirms and Cancel is returned.
        public PromptResult ShowMessageBox(string text, string title = "", PromptOption option = PromptOption.Ok, DentalConfig.Services.UI.PromptImage image = DentalConfig.Services.UI.PromptImage.Error) { return PromptResult.Cancel; }
        public void TraceAssert(string message) { System.Diagnostics.Trace.WriteLine("TraceAssert: " + message); }
    }
}
