// Stand-in for the host program's DentalConfig.IntParameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class IntParameter : DentalBaseDotNet.AGenericParameterBase
    {
        public int TypedValue { get; set; }
    }
}
