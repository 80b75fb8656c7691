// Stand-in for the host program's DentalBaseDotNet.DentalBaseNatives; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class DentalBaseNatives
    {
        // File extensions of the host's encrypted mesh formats: settings a caller sets (none by default).
        public static string CryptoMeshLoadExtension { get; set; }
        public static string CryptoMeshSaveExtension { get; set; }
        public static string CryptoPointCloudWithNormalsExtension { get; set; }
    }
}
