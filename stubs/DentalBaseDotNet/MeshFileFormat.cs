// Stand-in for the host program's DentalBaseDotNet.MeshFileFormat; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public enum MeshFileFormat
    {
        BestMatch,
        STL,
        STL_Binary,
        Stl,
        UseExtension,
        stl
    }
}
