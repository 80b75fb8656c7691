// Stand-in for the host program's DentalBaseDotNet.CPlane; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct CPlane
    {
        public bool IsValid { get; set; }
    }
}
