// Stand-in for the host program's DentalData.ToothLibraryLockedException; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothLibraryLockedException : System.Exception
    {
    }
}
