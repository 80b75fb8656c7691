// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.Path (the package calls kernel32, which Mono lacks); the called members hand on to System.IO.
namespace Alphaleonis.Win32.Filesystem
{
    public static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;
        public static readonly string DirectorySeparator = System.IO.Path.DirectorySeparatorChar.ToString();
        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
        public static string GetExtension(string path) => System.IO.Path.GetExtension(path);
        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
        public static string ChangeExtension(string path, string extension) => System.IO.Path.ChangeExtension(path, extension);
        public static string GetFullPath(string path) => System.IO.Path.GetFullPath(path);
        public static string GetTempFileName() => System.IO.Path.GetTempFileName();
        public static bool IsPathRooted(string path) => System.IO.Path.IsPathRooted(path);
    }
}
