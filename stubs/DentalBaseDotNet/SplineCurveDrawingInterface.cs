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
        // Render points: the stand-in draws the curve as the polyline through its control points, in one
        // segment (segment 0, render point i = control point i).
        public Vec3 GetControlPointPosition(int index) { return ControlPoints[index]; }
        public void GetNearestRenderPoint(Vec3 point, ref int segment, ref int renderPointIndex)
        {
            segment = 0;
            double best = double.MaxValue;
            for (int i = 0; i < ControlPoints.Count; i++)
            {
                double distance = (ControlPoints[i] - point).Length;
                if (distance < best)
                {
                    best = distance;
                    renderPointIndex = i;
                }
            }
        }
        public double GetPointParameterBetween0And1(int segment, int renderPointIndex)
        {
            return ControlPoints.Count < 2 ? 0.0 : (double)renderPointIndex / (ControlPoints.Count - 1);
        }
        public Vec3 GetRenderPointTangentEstimation(int segment, int renderPointIndex)
        {
            if (ControlPoints.Count < 2)
            {
                return new Vec3();
            }
            int previous = System.Math.Max(0, renderPointIndex - 1);
            int next = System.Math.Min(ControlPoints.Count - 1, renderPointIndex + 1);
            return ControlPoints[next] - ControlPoints[previous];
        }
        public bool RenderPointByParameterBetween0And1(double parameter, bool clamp, out Vec3 point)
        {
            point = new Vec3();
            if (ControlPoints.Count == 0)
            {
                return false;
            }
            if (clamp)
            {
                parameter = System.Math.Max(0.0, System.Math.Min(1.0, parameter));
            }
            double position = parameter * (ControlPoints.Count - 1);
            int index = System.Math.Max(0, System.Math.Min(ControlPoints.Count - 2, (int)System.Math.Floor(position)));
            if (ControlPoints.Count == 1)
            {
                point = ControlPoints[0];
                return true;
            }
            double fraction = position - index;
            point = ControlPoints[index] + (ControlPoints[index + 1] - ControlPoints[index]) * fraction;
            return true;
        }
    }
}
