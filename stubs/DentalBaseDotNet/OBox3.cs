// Stand-in for the host program's DentalBaseDotNet.OBox3; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct OBox3
    {
        public Vec3 Center { get; set; }
        public Vec3 GetAxis(int index) => index == 0 ? AxisX : index == 1 ? AxisY : AxisZ;
        public Vec3 AxisX { get; set; }
        public Vec3 AxisY { get; set; }
        public Vec3 AxisZ { get; set; }
        public OBox3 GetTransformed(Matrix4 m) => new OBox3 { Center = m * Center, AxisX = m.MultDirMatrix(AxisX), AxisY = m.MultDirMatrix(AxisY), AxisZ = m.MultDirMatrix(AxisZ) };
        public bool IntersectRay(Ray ray, ref double tNear, ref double tFar) { return false; }
    }
}
