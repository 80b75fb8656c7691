// Stand-in for the host program's DentalBaseDotNet.LineSegment; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct LineSegment
    {
        public Vec3 Start;
        public Vec3 End;
        public LineSegment(Vec3 start, Vec3 end)
        {
            Start = start;
            End = end;
        }
        // Intersection with a plane; outside the segment it counts only when infinite is set.
        public bool Intersect(CPlane plane, ref Vec3 result, bool infinite)
        {
            Vec3 d = End - Start;
            double den = d.Dot(plane.Normal);
            if (den == 0) return false;
            double t = (plane.Point - Start).Dot(plane.Normal) / den;
            if (!infinite && (t < 0 || t > 1)) return false;
            result = Start + d * t;
            return true;
        }
        public Vec3 Direction => End - Start;
        public bool isValid()
        {
            return !Start.isNaN_Or_Infinity && !End.isNaN_Or_Infinity && Start != End;
        }
        public Vec3 nearestPoint(Vec3 p)
        {
            Vec3 d = End - Start;
            double l = d.Dot(d);
            if (l == 0)
            {
                return Start;
            }
            double t = System.Math.Max(0, System.Math.Min(1, (p - Start).Dot(d) / l));
            return Start + d * t;
        }
    }
}
