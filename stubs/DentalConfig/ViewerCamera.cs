// Stand-in for the host program's DentalConfig.ViewerCamera; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ViewerCamera
    {
        public enum ViewMode { SingleView }
        public void SetViewMode(ViewMode mode) { }
    }
}
