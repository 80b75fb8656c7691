// Stand-in for the host program's DentalData.ToothPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPart : DentalBaseDotNet.ViewerObject
    {
        public ToothPartType PartType { get; set; }

        public bool Visible { get; set; }

        public DentalBaseDotNet.Vec3 Location { get; set; }

        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }

        public DentalBaseDotNet.Vec3 AxisMesial { get; set; }

        public DentalBaseDotNet.OBox3 BoundingBoxO { get; set; }

        public Tooth Tooth { get; set; }
    }
}
