// Stand-in for the host program's DentalData.CameraUtils; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public static class CameraUtils
    {
        public class ViewModeChangeByUserLock : System.IDisposable
        {
            public ViewModeChangeByUserLock() { }
            public void Dispose() { }
        }
        // Restores the camera's view mode on dispose.
        public class TemporaryViewSetupGuard : System.IDisposable
        {
            private readonly DentalConfig.ViewerCamera _camera;
            private readonly DentalConfig.ViewerCamera.ViewMode _viewMode;
            public TemporaryViewSetupGuard(DentalConfig.ViewerCamera camera)
            {
                _camera = camera;
                _viewMode = camera.GetViewMode();
            }
            public void Dispose() { _camera.SetViewMode(_viewMode); }
        }
        public static ViewModeChangeByUserLock GetViewModeChangeByUserLock(this DentalConfig.ViewerCamera camera) { return new ViewModeChangeByUserLock(); }
    }
}
