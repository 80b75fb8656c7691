// Stand-in for the host program's DentalData.LibraryCompatibilityDirection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum LibraryCompatibilityDirection
    {
        Both
    }
}
