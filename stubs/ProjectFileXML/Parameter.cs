// Stand-in for the host program's ProjectFileXML.Parameter; it declares what DentalHelperLib uses of it.
namespace ProjectFileXML
{
    public class Parameter
    {
    }
}
