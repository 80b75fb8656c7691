// Stand-in for the host program's DentalConfig.Utils.FileUtil; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class FileUtil
    {
        // Moves source onto target (replacing it), retrying while the file is in use.
        public static void ReplaceOrMoveAFileWithRetriesForFileSharingViolations(string source, string target, bool useNativeReplaceMethod, int retryCount, int retryDelayMs, bool throwOnFailure)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (System.IO.File.Exists(target))
                    {
                        System.IO.File.Delete(target);
                    }
                    System.IO.File.Move(source, target);
                    return;
                }
                catch (System.IO.IOException)
                {
                    if (attempt >= retryCount)
                    {
                        if (throwOnFailure)
                        {
                            throw;
                        }
                        return;
                    }
                    System.Threading.Thread.Sleep(System.Math.Max(0, retryDelayMs));
                }
            }
        }
        // Long-path helper: paths on this machine need no UNC prefix.
        public static class FileIOLongPath
        {
            public static string MakeUNC(string path) { return path; }
        }
    }
}
