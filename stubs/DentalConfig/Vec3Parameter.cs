// Stand-in for the host program's DentalConfig.Vec3Parameter; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class Vec3Parameter : DentalBaseDotNet.AGenericParameterBase
    {
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public double x_min { get; set; }
        public double y_min { get; set; }
        public double z_min { get; set; }
        public double x_max { get; set; }
        public double y_max { get; set; }
        public double z_max { get; set; }
    }
}
