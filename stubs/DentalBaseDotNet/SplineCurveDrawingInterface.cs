// Stand-in for the host program's DentalBaseDotNet.SplineCurveDrawingInterface; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    public class SplineCurveDrawingInterface : ViewerObject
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
        public SplineCurveDrawingInterface(Viewer viewer, bool option1, bool option2, int splineType) { }
        public System.Drawing.Color ColorOfControlPointSelected { get; set; }
        public System.Drawing.Color ColorOfControlPoints { get; set; }
        public System.Drawing.Color ColorOfErrors { get; set; }
        public System.Drawing.Color ColorOfLine { get; set; }
        public double ControlPointRadius { get; set; }
        public double ControlPointRadiusNearMouse { get; set; }
        public bool AllowAddingPointsAfterLast { get; set; }
        public bool HideControlPoints { get; set; }
        public int MinimumAmoutOfControlPointsAfterRemovingByClick { get; set; }
        public bool OpacityIsFixedForUsers { get; set; }
        public object CurrentClickTargetObjectSingle { get; set; }
        public delegate void SplineCurveDrawingInterfaceChangedControlPointEventHandler(SplineCurveDrawingInterface drawInterface, int controlPointID, DentalData.ControlPointEventType eventType);
        public event SplineCurveDrawingInterfaceChangedControlPointEventHandler OnSplineCurveDrawingInterfaceChangedControlPoint;
        public event System.Action<ViewerObject> Backup_OnUndoRedoEvent;
        public void AddControlPoint(Vec3 point, Vec3 normal) { ControlPoints.Add(point); }
        public void AddControlPointManually(Vec3 point, Vec3 viewDirection) { ControlPoints.Add(point); }
        public void AddControlPoints(List<Vec3> points, List<Vec3> normals) { ControlPoints.AddRange(points); }
        public Vec3 GetControlPoint(int index) { return ControlPoints[index]; }
        public void SetControlPoint(int index, Vec3 point) { ControlPoints[index] = point; }
        public void RemoveControlPoint(int index) { ControlPoints.RemoveAt(index); }
        public void ClearControlPoints() { ControlPoints.Clear(); }
        /// <summary>Takes over the control points of the other curve.</summary>
        public void CloneSplineCurve(SplineCurveDrawingInterface other) { ControlPoints.Clear(); ControlPoints.AddRange(other.ControlPoints); }
        public void TransformCurve(Matrix4 m) { for (int i = 0; i < ControlPoints.Count; i++) ControlPoints[i] = m * ControlPoints[i]; }
        /// <summary>The mean of the control points.</summary>
        public Vec3 ControlPointCenter { get { var sum = Vec3.Zero; foreach (var p in ControlPoints) sum = sum + p; return ControlPoints.Count == 0 ? Vec3.NaN : sum * (1.0 / ControlPoints.Count); } }
        // Undo/redo snapshots of the control points.
        private readonly List<List<Vec3>> _backups = new List<List<Vec3>>();
        private int _backupId = -1;
        public void Backup_StoreData() { if (_backupId < _backups.Count - 1) _backups.RemoveRange(_backupId + 1, _backups.Count - _backupId - 1); _backups.Add(new List<Vec3>(ControlPoints)); _backupId = _backups.Count - 1; }
        public int Backup_FindBackupID() { return _backupId; }
        public int Backup_GetCount() { return _backups.Count; }
        public void Backup_RemoveByID(int id) { if (id < 0 || id >= _backups.Count) return; _backups.RemoveAt(id); if (_backupId >= _backups.Count) _backupId = _backups.Count - 1; }
        public Backup_TemporarilyDisabledLock GetBackup_TemporarilyDisabledLock() { return new Backup_TemporarilyDisabledLock(this); }
        // The rendered curve: here the polyline through the control points, each segment split into RenderStepsPerSegment steps.
        public const int RenderStepsPerSegment = 10;
        private Vec3 RenderPoint(int segment, int step) { return segment >= ControlPoints.Count - 1 ? ControlPoints[ControlPoints.Count - 1] : ControlPoints[segment] + (ControlPoints[segment + 1] - ControlPoints[segment]) * ((double)step / RenderStepsPerSegment); }
        public double GetRenderPointArcLength() { double l = 0; for (int i = 1; i < ControlPoints.Count; i++) l += (ControlPoints[i] - ControlPoints[i - 1]).Length; return l; }
        /// <summary>The render point nearest to p; segment and step name it.</summary>
        public Vec3 GetNearestRenderPoint(Vec3 p, ref int segment, ref int step)
        {
        if (ControlPoints.Count == 0) return Vec3.NaN;
        double best = double.MaxValue; segment = 0; step = 0;
        for (int i = 0; i < System.Math.Max(1, ControlPoints.Count - 1); i++)
        for (int j = 0; j <= RenderStepsPerSegment; j++)
        {
        double d = (RenderPoint(i, j) - p).Length;
        if (d < best) { best = d; segment = i; step = j; }
        }
        return RenderPoint(segment, step);
        }
        /// <summary>Arc length up to the render point, as a fraction of the whole curve.</summary>
        public double GetPointParameterBetween0And1(int segment, int step)
        {
        double total = GetRenderPointArcLength();
        if (total <= 0) return 0;
        double l = 0;
        for (int i = 1; i <= segment && i < ControlPoints.Count; i++) l += (ControlPoints[i] - ControlPoints[i - 1]).Length;
        if (segment + 1 < ControlPoints.Count) l += (ControlPoints[segment + 1] - ControlPoints[segment]).Length * step / RenderStepsPerSegment;
        return l / total;
        }
        public Vec3 GetRenderPointTangentEstimation(int segment, int step)
        {
        if (ControlPoints.Count < 2) return Vec3.NaN;
        int i = System.Math.Min(System.Math.Max(segment, 0), ControlPoints.Count - 2);
        return (ControlPoints[i + 1] - ControlPoints[i]).GetNormalized();
        }
        /// <summary>The point at the fraction t of the arc length; derivative is the unit direction there.</summary>
        public Vec3 RenderPointByParameterBetween0And1(double t, bool clamp, out Vec3 derivative)
        {
        derivative = Vec3.NaN;
        if (ControlPoints.Count == 0) return Vec3.NaN;
        if (ControlPoints.Count == 1) return ControlPoints[0];
        if (clamp) t = System.Math.Min(System.Math.Max(t, 0), 1);
        double target = t * GetRenderPointArcLength();
        for (int i = 1; i < ControlPoints.Count; i++)
        {
        Vec3 d = ControlPoints[i] - ControlPoints[i - 1];
        double len = d.Length;
        derivative = d.GetNormalized();
        if (target <= len || i == ControlPoints.Count - 1) return ControlPoints[i - 1] + d * (len > 0 ? target / len : 0);
        target -= len;
        }
        return ControlPoints[ControlPoints.Count - 1];
        }
        public Vec3 RenderPointByParameterBetween0And1(double t, bool clamp) { return RenderPointByParameterBetween0And1(t, clamp, out _); }
        // Render points: the stand-in draws the curve as the polyline through its control points, in one
        // segment (segment 0, render point i = control point i).
        public Vec3 GetControlPointPosition(int index) { return ControlPoints[index]; }
    }
}
