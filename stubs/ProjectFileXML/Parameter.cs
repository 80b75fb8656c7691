// Stand-in for the host program's ProjectFileXML.Parameter; it declares what DentalHelperLib uses of it.
namespace ProjectFileXML
{
    public class Parameter
    {
        // The parameter name in the XML; a name this build does not know reads as -1 (unknown parameter).
        public static string ConvertToString(DentalData.ConstructionParam p) { return p.ToString(); }
        public static DentalData.ConstructionParam ConvertFromString(string s) { return System.Enum.TryParse(s, out DentalData.ConstructionParam p) && System.Enum.IsDefined(typeof(DentalData.ConstructionParam), p) ? p : (DentalData.ConstructionParam)(-1); }
    }
}
