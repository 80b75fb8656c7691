// Stand-in for the host program's DentalData.ViewDefinition; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ViewDefinition
    {
        public string Name { get; set; }

        public DentalBaseDotNet.Vec3 ViewCenter { get; set; }

        public double ZoomFactor { get; set; }
    }
}
