// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.Directory (AlphaFS calls kernel32, which Mono lacks): hands on to System.IO.
namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static bool Exists(string path) { return System.IO.Directory.Exists(path); }
        public static string[] GetFiles(string path) { return System.IO.Directory.GetFiles(path); }
        public static string[] GetFiles(string path, string searchPattern) { return System.IO.Directory.GetFiles(path, searchPattern); }
        public static string[] GetFiles(string path, string searchPattern, System.IO.SearchOption searchOption) { return System.IO.Directory.GetFiles(path, searchPattern, searchOption); }
        /// <summary>
        /// CreateDirectory returns System.IO.DirectoryInfo here, where AlphaFS returns its own
        /// DirectoryInfo type.
        /// </summary>
        public static System.IO.DirectoryInfo CreateDirectory(string path) { return System.IO.Directory.CreateDirectory(path); }
    }
}
