// Stand-in for the host program's DentalData.JawSceneHistoryToken; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class JawSceneHistoryToken
    {
    }
}
