// Stand-in for the host program's DentalData.RectangleObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class RectangleObject : DentalBaseDotNet.ViewerObject
    {
        public RectangleObject() { }
        public RectangleObject(DentalBaseDotNet.Viewer viewer) { Viewer = viewer; }
        public bool DrawAsDisc { get; set; }
        public DentalBaseDotNet.Vec3 Center { get; private set; }
        public DentalBaseDotNet.Vec3 Side1 { get; private set; }
        public DentalBaseDotNet.Vec3 Side2 { get; private set; }
        /// <summary>
        /// Set only stores the three vectors here, and DrawAsDisc changes nothing.
        /// </summary>
        public void Set(DentalBaseDotNet.Vec3 center, DentalBaseDotNet.Vec3 side1, DentalBaseDotNet.Vec3 side2) { Center = center; Side1 = side1; Side2 = side2; }
    }
}
