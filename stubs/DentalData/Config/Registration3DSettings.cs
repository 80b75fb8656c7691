// Stand-in for the host program's DentalData.Config.Registration3DSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public partial class Config
    {
        public class Registration3DSettings
        {
            public int nIterations;
            public double stopError;
            public double maxDistance;
            public double overlapFactor;
            public int thetaSteps;
            public DentalBaseDotNet.Vec3 rotationAxis;
            public bool disable_model_sampling_moving;
            public bool disable_model_sampling_static;
            public double model_sampling_moving_edge_length;
            public double model_sampling_static_edge_length;
            public DentalBaseDotNet.FeatureLabel restrict_to_these_feature_labels_in_moving_model;
            public DentalBaseDotNet.FeatureLabel restrict_to_these_feature_labels_in_static_model;
            public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<DentalBaseDotNet.Vec3, DentalBaseDotNet.Vec3>> fromPointToPointInGlobalSpaceManually;
            public double fromPointToPointInGlobalSpaceManuallyGraceRadius;
            public double useOnlySurfaceInDistanceToClickPoints;
            public bool surfaceNormalsMayBeInverted;
            public int visualizationType;
            public int visualizationModelVisibilityRestriction;
            public Registration3DSettings()
            {
            }
            public Registration3DSettings(int nIterations, double stopError, double maxDistance, double overlapFactor)
            {
                this.nIterations = nIterations;
                this.stopError = stopError;
                this.maxDistance = maxDistance;
                this.overlapFactor = overlapFactor;
            }
        }
    }
}
