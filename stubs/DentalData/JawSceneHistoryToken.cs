// Stand-in for the host program's DentalData.JawSceneHistoryToken; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class JawSceneHistoryToken
    {
        public string ProductName { get; set; }
        public string BuildInfo { get; set; }
    }
}
