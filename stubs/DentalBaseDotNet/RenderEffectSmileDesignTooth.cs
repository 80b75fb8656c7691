// Stand-in for the host program's DentalBaseDotNet.RenderEffectSmileDesignTooth; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class RenderEffectSmileDesignTooth
    {
        public static RenderEffectSmileDesignTooth get(DentalData.ToothPart part) { return null; }
        public void apply_calibration(Matrix4 calibration) { }
        public DentalData.ToothPart own_mesh_object { get; set; }
        public DentalData.ToothPart mesial_neighbor { get; set; }
        public DentalData.ToothPart distal_neighbor { get; set; }
    }
}
