// Stand-in for the host program's DentalConfig.OnFinishedFrameEvent; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public delegate void OnFinishedFrameEvent(DentalBaseDotNet.Viewer viewer);
}
