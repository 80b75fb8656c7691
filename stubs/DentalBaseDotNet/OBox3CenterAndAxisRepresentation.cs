// Stand-in for the host program's DentalBaseDotNet.OBox3CenterAndAxisRepresentation; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct OBox3CenterAndAxisRepresentation
    {
        public OBox3 GetOBox3() => new OBox3(Center, AxisX, AxisY, AxisZ);
        public Vec3 Center { get; set; }
        public Vec3 AxisX { get; set; }
        public Vec3 AxisY { get; set; }
        public Vec3 AxisZ { get; set; }
        public OBox3CenterAndAxisRepresentation(OBox3 box) { Center = box.Center; AxisX = box.GetAxis(0); AxisY = box.GetAxis(1); AxisZ = box.GetAxis(2); }
    }
}
