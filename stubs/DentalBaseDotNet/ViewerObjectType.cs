// Stand-in for the host program's DentalBaseDotNet.ViewerObjectType; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public enum ViewerObjectType
    {
        None
    }
}
