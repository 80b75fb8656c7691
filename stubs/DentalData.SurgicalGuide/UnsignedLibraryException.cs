// Stand-in for the host program's DentalData.SurgicalGuide.UnsignedLibraryException; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class UnsignedLibraryException : System.Exception
    {
    }
}
