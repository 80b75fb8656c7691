// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.File (AlphaFS calls kernel32, which Mono lacks): hands on to System.IO.
namespace Alphaleonis.Win32.Filesystem
{
    public static class File
    {
        public static bool Exists(string path) { return System.IO.File.Exists(path); }
        public static void Delete(string path) { System.IO.File.Delete(path); }
        public static System.IO.FileStream Create(string path) { return System.IO.File.Create(path); }
        public static System.IO.FileStream Open(string path, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share) { return System.IO.File.Open(path, mode, access, share); }
    }
}
