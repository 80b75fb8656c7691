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
        public static ViewModeChangeByUserLock GetViewModeChangeByUserLock(this DentalConfig.ViewerCamera camera) { return new ViewModeChangeByUserLock(); }

        public class TemporaryViewSetupGuard : DentalData.TemporaryViewSetupGuard
        {
            public TemporaryViewSetupGuard(DentalConfig.ViewerCamera camera) : base(camera) { }
        }
    }
}
