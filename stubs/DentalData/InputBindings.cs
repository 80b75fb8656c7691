// Stand-in for the host program's DentalData.InputBindings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class InputBindings
    {
    }
}
