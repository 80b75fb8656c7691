// Stand-in for the host program's DentalGUIHelper.ConverterHelper; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class ConverterHelper
    {
    }
}
