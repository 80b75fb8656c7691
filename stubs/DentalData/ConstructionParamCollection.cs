// Stand-in for the host program's DentalData.ConstructionParamCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstructionParamCollection : System.Collections.Generic.Dictionary<ConstructionParam, double>
    {
    }
}
