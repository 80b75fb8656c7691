// Stand-in for the host program's DentalBaseDotNet.SplineCurveDrawingInterface; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    public class SplineCurveDrawingInterface
    {
        public SplineCurveDrawingInterface(DentalData.Scene scene, int splineType) { }
        public System.Drawing.Color Color { get; set; }
        public List<Vec3> ControlPoints { get; } = new List<Vec3>();
        public void AddControlPoint(Vec3 point) { ControlPoints.Add(point); }
        public int ControlPointCount => ControlPoints.Count;
        public void Dispose() { }
        public bool IsActive { get; set; }
        public string NameShort { get; set; }
        public string VisibilityGroupName { get; set; }
        public bool Visible { get; set; }
    }
}
