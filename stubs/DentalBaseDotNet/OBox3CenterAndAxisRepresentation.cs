// Stand-in for the host program's DentalBaseDotNet.OBox3CenterAndAxisRepresentation; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    // An OBox3 written as centre and half-axes, for XML files.
    public struct OBox3CenterAndAxisRepresentation
    {
        public Vec3 Center;
        public Vec3 Axis0;
        public Vec3 Axis1;
        public Vec3 Axis2;
        public OBox3CenterAndAxisRepresentation(OBox3 box) { Center = box.Center; Axis0 = box.GetAxis(0); Axis1 = box.GetAxis(1); Axis2 = box.GetAxis(2); }
        public OBox3 GetOBox3() => new OBox3(Center, Axis0, Axis1, Axis2);
        public Vec3 AxisX { get; set; }
        public Vec3 AxisY { get; set; }
        public Vec3 AxisZ { get; set; }
    }
}
