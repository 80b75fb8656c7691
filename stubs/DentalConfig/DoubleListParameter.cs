// Stand-in for the host program's DentalConfig.DoubleListParameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class DoubleListParameter : DentalBaseDotNet.AGenericParameterBase
    {
        public System.Collections.Generic.List<double> values { get; set; }
    }
}
