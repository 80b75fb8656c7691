// Stand-in for the host program's DentalConfig.DoubleParameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class DoubleParameter : DentalBaseDotNet.AGenericParameterBase
    {
        public double TypedValue { get; set; }
    }
}
