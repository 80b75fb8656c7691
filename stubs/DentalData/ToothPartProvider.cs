// Stand-in for the host program's DentalData.ToothPartProvider; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPartProvider
    {
        private static readonly string[] MeshFileExtensions = { ".stl", ".ply", ".obj", ".off", ".dcm" };
        // Mesh file names by extension (the host's mesh readers; .dcm also names a mesh format there).
        public static bool IsSupportedMeshFileName(string fileName, bool unused) { return System.Array.IndexOf(MeshFileExtensions, System.IO.Path.GetExtension(fileName ?? "").ToLowerInvariant()) >= 0; }
    }
}
