// Stand-in for the host program's DentalConfig.AnchorPositon; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public enum AnchorPositon
    {
        TopRight
    }
}
