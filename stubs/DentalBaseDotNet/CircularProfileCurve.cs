// Stand-in for the host program's DentalBaseDotNet.CircularProfileCurve; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct CircularProfileCurve
    {
        public static CircularProfileCurve Circle { get; } = new CircularProfileCurve();
        public double Ellipticity { get; set; }
        public double Circularity { get; set; }
        public double ExcentricX { get; set; }
        public double ExcentricY { get; set; }
        public System.Collections.Generic.List<Vec3> evaluateBySamping(int numSamples) { return new System.Collections.Generic.List<Vec3>(); }
    }
}
