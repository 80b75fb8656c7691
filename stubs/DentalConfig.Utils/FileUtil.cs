// Stand-in for the host program's DentalConfig.Utils.FileUtil; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class FileUtil
    {
        // Long-path helper: paths on this machine need no UNC prefix.
        public static class FileIOLongPath
        {
            public static string MakeUNC(string path) { return path; }
        }
    }
}
