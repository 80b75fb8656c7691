// Stand-in for the host program's DentalData.FileIOLongPath; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class FileIOLongPath
    {
        public static string RemoveUNCMarker(string path) => path != null && path.StartsWith(@"\\?\") ? path.Substring(4) : path;
    }
}
