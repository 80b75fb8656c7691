// Stand-in for the host program's DentalData.ConstructionParamCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstructionParamCollection : System.Collections.Generic.List<ConstructionParam>
    {
        public static ConstructionParamCollection None { get; } = new ConstructionParamCollection();
        public static ConstructionParamCollection ParamsWhereCombinationIsAlwaysMaximum { get; set; } = new ConstructionParamCollection();
        public ConstructionParamCollection() { }
        public ConstructionParamCollection(System.Collections.Generic.IEnumerable<ConstructionParam> items) : base(items) { }
    }
}
