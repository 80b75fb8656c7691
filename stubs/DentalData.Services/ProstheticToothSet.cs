// Stand-in for the host program's DentalData.Services.ProstheticToothSet; it declares what DentalHelperLib uses of it.
namespace DentalData.Services
{
    public class ProstheticToothSet
    {
    }
}
