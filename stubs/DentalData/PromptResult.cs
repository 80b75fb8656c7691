// Stand-in for the host program's DentalData.PromptResult; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum PromptResult
    {
        Cancel,
        No,
        Yes
    }
}
