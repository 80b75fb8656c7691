// Stand-in for the host program's DentalBaseDotNet.Ray; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct Ray
    {
        public bool isValid { get; set; }
    }
}
