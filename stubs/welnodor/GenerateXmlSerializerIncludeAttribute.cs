// Stand-in for the host program's welnodor.GenerateXmlSerializerIncludeAttribute; it declares what DentalHelperLib uses of it.
namespace welnodor
{
    public class GenerateXmlSerializerIncludeAttribute : System.Attribute
    {
    }
}
