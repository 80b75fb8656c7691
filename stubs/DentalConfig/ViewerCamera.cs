// Stand-in for the host program's DentalConfig.ViewerCamera; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ViewerCamera
    {
        public enum ViewMode { perspective, orthographic, Binocular, SingleView, Perspective = perspective, Parallel = orthographic }

        public ViewMode CurrentViewMode { get; set; }

        public void SetViewMode(ViewMode viewMode)
        {
            CurrentViewMode = viewMode;
        }
        public ViewMode GetViewMode()
        {
            return CurrentViewMode;
        }
    }
}
