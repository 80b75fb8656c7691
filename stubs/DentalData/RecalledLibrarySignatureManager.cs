// Stand-in for the host program's DentalData.RecalledLibrarySignatureManager; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class RecalledLibrarySignatureManager
    {
    }
}
