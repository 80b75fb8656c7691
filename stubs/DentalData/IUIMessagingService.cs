// Stand-in for the host program's DentalData.IUIMessagingService; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public interface IUIMessagingService
    {
        PromptResult ShowMessageBox(string text, string title = "", PromptOption option = PromptOption.Ok, DentalConfig.Services.UI.PromptImage image = DentalConfig.Services.UI.PromptImage.Error);
        void TraceAssert(string message);
    }
}
