// Stand-in for the host program's DentalConfig.Utils.FileUtil; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class FileUtil
    {
        // Long-path helper: paths on this machine need no UNC prefix.
        public static class FileIOLongPath
        {
            public static string MakeUNC(string path) { return path; }
            public const string UNCMarker = @"\\?\";

            public static string RemoveUNCMarker(string path)
            {
                if (path == null || !path.StartsWith(UNCMarker))
                    return path;
                if (path.StartsWith(UNCMarker + @"UNC\"))
                    return @"\\" + path.Substring(UNCMarker.Length + 4);
                return path.Substring(UNCMarker.Length);
            }
        }

        /// <summary>Moves source over destination, retrying while another process holds either file.</summary>
        public static void ReplaceOrMoveAFileWithRetriesForFileSharingViolations(string source, string destination, bool keepSource, int retries, int delayMilliseconds, bool throwOnFailure)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (System.IO.File.Exists(destination))
                        System.IO.File.Delete(destination);
                    if (keepSource)
                        System.IO.File.Copy(source, destination);
                    else
                        System.IO.File.Move(source, destination);
                    return;
                }
                catch (System.IO.IOException)
                {
                    if (attempt >= retries)
                    {
                        if (throwOnFailure)
                            throw;
                        return;
                    }
                    System.Threading.Thread.Sleep(delayMilliseconds);
                }
            }
        }
        public static string GetSHA256Hash(string fileName) { using (var sha = System.Security.Cryptography.SHA256.Create()) using (var s = System.IO.File.OpenRead(fileName)) return System.BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""); }
        public static bool FileExists(string fileName) => System.IO.File.Exists(fileName);
    }
}
