// Stand-in for the host program's DentalBaseDotNet.ArrowObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// Copies the segment's two ends; nothing here reads the drawing settings.
    /// </summary>
    public class ArrowObject : ViewerObject
    {
        public Vec3 End { get; set; }
        public Vec3 Start { get; set; }
        public ArrowObject(Viewer viewer, LineSegment segment) : base(viewer)
        {
            Start = segment.Start;
            End = segment.End;
        }
        public double BodyHeadLengthRatio { get; set; }
        public double BodyRadiusToLengthRatio { get; set; }
        public double HeadRadiusToBodyRadiusRatio { get; set; }
        public DentalData.DrawStyle3D DrawStyle3D { get; set; }
        public bool HideDistantObjects_NeverHideThis { get; set; }
        public bool Bidirectional { get; set; }
    }
}
