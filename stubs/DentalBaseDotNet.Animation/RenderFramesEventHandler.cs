// Stand-in for the host program's delegate of DentalBaseDotNet.Animation.Animation.RenderFramesEvent; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet.Animation
{
    public delegate void RenderFramesEventHandler(Animation animation, int time, DentalConfig.FrameSet frameSet);
}
