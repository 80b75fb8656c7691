// Stand-in for the host program's DentalData.PBKDF2; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PBKDF2
    {
    }
}
