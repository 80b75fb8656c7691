// Stand-in for the host program's DentalData.Template; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Template
    {
    }
}
