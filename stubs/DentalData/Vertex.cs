// Stand-in for the host program's DentalData.Vertex; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Vertex
    {
        public System.Collections.Generic.List<Vertex> GetNeighborhood(int maxSteps, double radius) { return new System.Collections.Generic.List<Vertex>(); }
        public DentalBaseDotNet.FeatureLabel FeatureLabels { get; set; }
        public void ActivateFeatureLabel(DentalBaseDotNet.FeatureLabel label) { FeatureLabels |= label; }
        public void DeactivateFeatureLabel(DentalBaseDotNet.FeatureLabel label) { FeatureLabels &= ~label; }
    }
}
