// Stand-in for the host program's DentalConfig.ViewerCamera; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    // The viewer's camera: it keeps the view mode that is set.
    [System.Serializable]
    public class ViewerCamera
    {
        public enum ViewMode
        {
            Perspective,
            Parallel,
        }
        private ViewMode _viewMode;
        public ViewMode GetViewMode() { return _viewMode; }
        public void SetViewMode(ViewMode viewMode) { _viewMode = viewMode; }
    }
}
