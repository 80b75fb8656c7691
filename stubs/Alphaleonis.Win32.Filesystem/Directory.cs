// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.Directory (the package calls kernel32, which Mono lacks); the called members hand on to System.IO.
namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static string[] GetFiles(string path) => System.IO.Directory.GetFiles(path);
        public static string[] GetFiles(string path, string searchPattern) => System.IO.Directory.GetFiles(path, searchPattern);
        public static System.IO.DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
    }
}
