// Stand-in for the host program's DentalBaseDotNet.AGenericParameterBase; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class AGenericParameterBase
    {
        public string ShortName { get; set; }
    }
}
