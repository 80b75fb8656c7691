// Stand-in for the host program's DentalConfig.TextParameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class TextParameter : DentalBaseDotNet.AGenericParameterBase
    {
        public string TypedValue { get; set; }
    }
}
