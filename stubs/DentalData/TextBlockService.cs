// Stand-in for the host program's DentalData.TextBlockService; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class TextBlockService
    {
    }
}
