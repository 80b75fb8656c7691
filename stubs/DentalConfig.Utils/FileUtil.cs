// Stand-in for the host program's DentalConfig.Utils.FileUtil; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class FileUtil
    {
        public static string GetSHA256Hash(string fileName) { using (var sha = System.Security.Cryptography.SHA256.Create()) using (var s = System.IO.File.OpenRead(fileName)) return System.BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""); }
        public static bool FileExists(string fileName) => System.IO.File.Exists(fileName);
        // Long-path helper: paths on this machine need no UNC prefix.
        public static class FileIOLongPath
        {
            public static string MakeUNC(string path) { return path; }
            public static string RemoveUNCMarker(string path) => path != null && path.StartsWith(@"\\?\") ? path.Substring(4) : path;
        }
    }
}
