// Stand-in for the host program's DentalData.JawSceneHistoryToken; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class JawSceneHistoryToken
    {
        public string ProductName { get; set; }
        public string BuildInfo { get; set; }
        // A token for this session: the product and build are the host's; none are known here.
        public static JawSceneHistoryToken NewToken => new JawSceneHistoryToken();
    }
}
