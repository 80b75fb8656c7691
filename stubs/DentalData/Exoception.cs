// Stand-in for the host program's DentalData.Exoception; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Exoception : System.Exception
    {
    }
}
