// Stand-in for the host program's DentalData.ImplantLibraryReferenceCoordinateSystem; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantLibraryReferenceCoordinateSystem
    {
        public ImplantLibraryReferenceCoordinateSystem(DentalBaseDotNet.Vec3 axisOcclusal, DentalBaseDotNet.Vec3 axisImplantOrientation, DentalBaseDotNet.Vec3 referencePoint) { AxisOcclusal = axisOcclusal; AxisImplantOrientation = axisImplantOrientation; ReferencePoint = referencePoint; }
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }
        public DentalBaseDotNet.Vec3 AxisImplantOrientation { get; set; }
        public DentalBaseDotNet.Vec3 ReferencePoint { get; set; }
        public DentalBaseDotNet.Matrix4 ToMatrix() { DentalBaseDotNet.Vec3 z = AxisOcclusal.GetNormalized(); DentalBaseDotNet.Vec3 x = AxisImplantOrientation.GetNormalized(); DentalBaseDotNet.Vec3 y = z.Cross(x); return new DentalBaseDotNet.Matrix4(x.x, y.x, z.x, ReferencePoint.x, x.y, y.y, z.y, ReferencePoint.y, x.z, y.z, z.z, ReferencePoint.z, 0, 0, 0, 1); }
        public DentalBaseDotNet.Matrix4 GetTransformationTo(ImplantLibraryReferenceCoordinateSystem other) => other.ToMatrix() * ToMatrix().Inverse();
        public ImplantLibraryReferenceCoordinateSystem GetTransformed(DentalBaseDotNet.Matrix4 m) => new ImplantLibraryReferenceCoordinateSystem(m.MultDirMatrix(AxisOcclusal), m.MultDirMatrix(AxisImplantOrientation), m * ReferencePoint);
        public static void AlignAlreadyLoadedImplantLibraryPartToSpecificReferenceCoordinateSystem(ToothPart part, ImplantConfig config, ImplantLibraryReferenceCoordinateSystem referenceSystem) { }
        public ImplantLibraryReferenceCoordinateSystem(ImplantConfig config, bool useSecondaryConnection, bool inCurrentScene) : this(DentalBaseDotNet.Vec3.AxisZ, DentalBaseDotNet.Vec3.AxisX, DentalBaseDotNet.Vec3.Zero) { }
    }
}
