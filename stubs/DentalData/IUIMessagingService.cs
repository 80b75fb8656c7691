// Stand-in for the host program's DentalData.IUIMessagingService; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public interface IUIMessagingService
    {
        PromptResult ShowMessageBox(string message, string title = null, PromptOption option = PromptOption.Ok, DentalConfig.Services.UI.PromptImage image = DentalConfig.Services.UI.PromptImage.Question);
        void ExoNotificationShow(string title, string description, DentalConfig.Services.UI.PromptImage image, bool autoClose);
        void TraceAssert(string message);
    }
}
