// Stand-in for the host program's ProjectFileXML.SmileDesignColorDefinition; it declares what DentalHelperLib uses of it.
namespace ProjectFileXML
{
    public class SmileDesignColorDefinition
    {
    }
}
