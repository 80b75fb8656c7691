// Stand-in for the host program's DentalConfig.FrameSet; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class FrameSet
    {
    }
}
