// Stand-in for the host program's DentalConfig.Services.UI.PromptImage; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Services.UI
{
    public enum PromptImage
    {
        AskYesNoCancel,
        Error,
        Question,
        ShowClock,
        Undo
    }
}
