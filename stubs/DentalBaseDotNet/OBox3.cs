// Stand-in for the host program's DentalBaseDotNet.OBox3; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    // Oriented box: centre and three half-axes (direction times half extent); the default box is empty.
    public struct OBox3
    {
        private bool _filled;
        private Vec3 _center;
        private Vec3 _a0;
        private Vec3 _a1;
        private Vec3 _a2;
        public OBox3(Vec3 center, Vec3 a0, Vec3 a1, Vec3 a2) { _filled = true; _center = center; _a0 = a0; _a1 = a1; _a2 = a2; }
        // Axis-parallel box around the points.
        public OBox3(IEnumerable<Vec3> points) : this(points, Vec3.AxisZ) { }
        // Box around the points with its third axis along the given direction.
        public OBox3(IEnumerable<Vec3> points, Vec3 axis)
        {
            this = new OBox3();
            var pts = points?.ToList() ?? new List<Vec3>();
            if (pts.Count == 0) return;
            Vec3 z = axis.isZeroVector || axis.isNaN_Or_Infinity ? Vec3.AxisZ : axis.GetNormalized();
            Vec3 x = System.Math.Abs(z.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY;
            x = (x - z * x.Dot(z)).GetNormalized();
            Vec3 y = z.Cross(x);
            var ax = new[] { x, y, z };
            var mid = new double[3]; var half = new double[3];
            for (int i = 0; i < 3; i++) { double lo = pts.Min(p => p.Dot(ax[i])), hi = pts.Max(p => p.Dot(ax[i])); mid[i] = (lo + hi) / 2; half[i] = (hi - lo) / 2; }
            _filled = true;
            _center = x * mid[0] + y * mid[1] + z * mid[2];
            _a0 = x * half[0]; _a1 = y * half[1]; _a2 = z * half[2];
        }
        public bool IsEmpty => !_filled;
        public Vec3 Center => _filled ? _center : Vec3.NaN;
        public Vec3 GetAxis(int i) => i == 0 ? _a0 : i == 1 ? _a1 : _a2;
        public IEnumerable<Vec3> Corners
        {
            get { if (!_filled) yield break; for (int i = 0; i < 8; i++) yield return _center + _a0 * ((i & 1) == 0 ? -1 : 1) + _a1 * ((i & 2) == 0 ? -1 : 1) + _a2 * ((i & 4) == 0 ? -1 : 1); }
        }
        public IEnumerable<LineSegment> Edges
        {
            get { var c = Corners.ToArray(); if (c.Length == 0) yield break; for (int i = 0; i < 8; i++) for (int b = 1; b < 8; b <<= 1) if ((i & b) == 0) yield return new LineSegment(c[i], c[i | b]); }
        }
        public OBox3 GetTransformed(Matrix4 m) => _filled ? new OBox3(m.Mult(_center), m.MultDirMatrix(_a0), m.MultDirMatrix(_a1), m.MultDirMatrix(_a2)) : this;
        // Grows this box (keeping its axes) so that it holds the other box too.
        public void ExtendBy(OBox3 other, bool unused)
        {
            if (other.IsEmpty) return;
            if (IsEmpty) { this = other; return; }
            Vec3 a = _a2.isZeroVector ? Vec3.AxisZ : _a2;
            this = new OBox3(Corners.Concat(other.Corners), a);
        }
    }
}
