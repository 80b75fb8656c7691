// Stand-in for the host program's DentalData.TemporaryViewSetupGuard; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class TemporaryViewSetupGuard : System.IDisposable
    {
        private readonly DentalConfig.ViewerCamera _camera;

        private readonly DentalConfig.ViewerCamera.ViewMode _viewMode;

        public TemporaryViewSetupGuard(DentalConfig.ViewerCamera camera)
        {
            _camera = camera;
            _viewMode = camera.CurrentViewMode;
        }

        public void Dispose()
        {
            _camera.SetViewMode(_viewMode);
        }
    }
}
