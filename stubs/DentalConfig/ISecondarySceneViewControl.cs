// Stand-in for the host program's DentalConfig.ISecondarySceneViewControl; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public interface ISecondarySceneViewControl
    {
    }
}
