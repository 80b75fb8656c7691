// Stand-in for the host program's welnodor.GenerateXmlSerializerInclude; it declares what DentalHelperLib uses of it.
namespace welnodor
{
    public class GenerateXmlSerializerInclude
    {
    }
}
