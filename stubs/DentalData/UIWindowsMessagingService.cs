// Stand-in for the host program's DentalData.UIWindowsMessagingService; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class UIWindowsMessagingService : IUIMessagingService
    {
        public PromptResult ShowMessageBox(string message, string title = null, PromptOption option = PromptOption.Ok, DentalConfig.Services.UI.PromptImage image = DentalConfig.Services.UI.PromptImage.Question) { return PromptResult.Cancel; }
        public void ExoNotificationShow(string title, string description, DentalConfig.Services.UI.PromptImage image, bool autoClose) { }
        public void TraceAssert(string message) { System.Diagnostics.Trace.WriteLine("TraceAssert: " + message); }
    }
}
