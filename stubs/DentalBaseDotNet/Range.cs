// Stand-in for the host program's DentalBaseDotNet.Range: a value range (minimum, maximum and the length between them).
namespace DentalBaseDotNet
{
    public struct Range
    {
        public Range(float min, float max) { Min = min; Max = max; }
        public float Min { get; set; }
        public float Max { get; set; }
        public float Length => Max - Min;
    }
}
