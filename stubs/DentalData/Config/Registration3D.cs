// Stand-in for the host program's DentalData.Config.Registration3D; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public partial class Config
    {
        public class Registration3D
        {
            // Registration and distance colouring are engine work: no fit is found (double.MaxValue) and the matrix stays as it is.
            public static double BestFitRegistration(DentalBaseDotNet.ViewerObject moving, DentalBaseDotNet.ViewerObject fixedObject, ref DentalBaseDotNet.Matrix4 transformation, Registration3DSettings settings, DentalBaseDotNet.AsyncOperationWatchDog watchDog)
            {
                return double.MaxValue;
            }
            public static double PointToPointRegistration(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<DentalBaseDotNet.Vec3, DentalBaseDotNet.Vec3>> pointPairs, ref DentalBaseDotNet.Matrix4 transformation, bool allowScaling)
            {
                return double.MaxValue;
            }
            public static void SetDistanceVisualization(int textureRegion, int mode, System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> movingObjects, System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> staticObjects, DentalBaseDotNet.Matrix4 transformation, double min, double max, DentalBaseDotNet.ITexture movingTexture, DentalBaseDotNet.ITexture staticTexture, DentalBaseDotNet.AsyncOperationWatchDog watchDog)
            {
            }
        }
    }
}
