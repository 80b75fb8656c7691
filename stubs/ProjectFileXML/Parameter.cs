// Stand-in for the host program's ProjectFileXML.Parameter; it declares what DentalHelperLib uses of it.
namespace ProjectFileXML
{
    public class Parameter
    {
        // Parameter names of the project file are the names of the parameters.
        public static string ConvertToString(DentalData.ConstructionParam param) { return param.ToString(); }
        public static DentalData.ConstructionParam ConvertFromString(string name)
        {
            DentalData.ConstructionParam param;
            if (System.Enum.TryParse(name, out param))
            {
                return param;
            }
            throw new System.ArgumentException("Unknown construction parameter name: " + name);
        }
    }
}
