// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.Path (AlphaFS calls kernel32, which Mono lacks): hands on to System.IO.
namespace Alphaleonis.Win32.Filesystem
{
    /// <summary>
    /// Every method forwards to the System.IO.Path method of the same name, and the separator
    /// fields take System.IO.Path's values.
    /// </summary>
    public static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;
        public static readonly string DirectorySeparator = System.IO.Path.DirectorySeparatorChar.ToString();
        public static string Combine(params string[] paths) { return System.IO.Path.Combine(paths); }
        public static string GetFileName(string path) { return System.IO.Path.GetFileName(path); }
        public static string GetFileNameWithoutExtension(string path) { return System.IO.Path.GetFileNameWithoutExtension(path); }
        public static string GetDirectoryName(string path) { return System.IO.Path.GetDirectoryName(path); }
        public static string GetExtension(string path) { return System.IO.Path.GetExtension(path); }
        public static string GetFullPath(string path) { return System.IO.Path.GetFullPath(path); }
        public static string GetTempFileName() { return System.IO.Path.GetTempFileName(); }
        public static string ChangeExtension(string path, string extension) { return System.IO.Path.ChangeExtension(path, extension); }
        public static bool IsPathRooted(string path) { return System.IO.Path.IsPathRooted(path); }
    }
}
