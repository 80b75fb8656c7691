// Stand-in for the host program's DentalBaseDotNet.SphereObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class SphereObject : ViewerObject
    {
        public SphereObject(Viewer viewer, Vec3 center, double radius) { Location = center; }
        public double RadiusRelativeToViewMaximum { get; set; }
        public SphereObject(Viewer viewer, Vec3 location, double radius, bool isMouseCollider) : base(viewer)
        {
            Location = location;
            Radius = radius;
            IsMouseCollider = isMouseCollider ? MouseColliderState.Enabled : MouseColliderState.Disabled;
        }
        public double Radius { get; set; }
        public string Text { get; set; }
        public double FontSize { get; set; }
    }
}
