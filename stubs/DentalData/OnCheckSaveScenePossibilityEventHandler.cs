// Stand-in for the host program's DentalData.OnCheckSaveScenePossibilityEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnCheckSaveScenePossibilityEventHandler(object sender, ref string ifNotAllowedReturnNonZeroTranslatedReasonMessage, bool preliminaryCheckWithoutRealAction);
}
