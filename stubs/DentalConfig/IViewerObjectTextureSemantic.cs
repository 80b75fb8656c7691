// Stand-in for the host program's DentalConfig.IViewerObjectTextureSemantic; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public enum IViewerObjectTextureSemantic
    {
        DISTANCESHADER,
    }
}
