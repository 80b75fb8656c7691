// Stand-in for the host program's DentalData.Vertex; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Vertex
    {
        public static Vertex NullPtr => null;
        public DentalBaseDotNet.FeatureLabel FeatureLabel { get; set; }
        public void ActivateFeatureLabel(DentalBaseDotNet.FeatureLabel label)
        {
            FeatureLabel |= label;
        }
        public DentalBaseDotNet.Vec3 Normal { get; set; }
        public bool IsBoundaryPoint { get; set; }
        public SurfaceType SurfaceType { get; set; }
        public bool FeatureLabelExists(DentalBaseDotNet.FeatureLabel label)
        {
            return (FeatureLabel & label) != 0;
        }
        public DentalBaseDotNet.Vec3 GetSmoothedSurfaceNormal()
        {
            return Normal;
        }
        public System.Collections.Generic.List<Vertex> GetNeighborhood(int maxSteps, double radius) { return new System.Collections.Generic.List<Vertex>(); }
        public DentalBaseDotNet.FeatureLabel FeatureLabels { get; set; }
        public void DeactivateFeatureLabel(DentalBaseDotNet.FeatureLabel label) { FeatureLabels &= ~label; }
    }
}
