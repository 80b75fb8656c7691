// Stand-in for the host program's DentalData.ExoNetSurrogateSelector; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ExoNetSurrogateSelector
    {
    }
}
