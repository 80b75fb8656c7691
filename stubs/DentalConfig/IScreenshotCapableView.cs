// Stand-in for the host program's DentalConfig.IScreenshotCapableView; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public interface IScreenshotCapableView
    {
    }
}
