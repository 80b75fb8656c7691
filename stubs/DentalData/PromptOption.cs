// Stand-in for the host program's DentalData.PromptOption; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum PromptOption
    {
        CancelYesNo,
        Ok,
        OkCancel,
        YesCancel,
        YesNo,
        YesNoCancel
    }
}
