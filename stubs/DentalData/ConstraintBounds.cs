// Stand-in for the host program's DentalData.ConstraintBounds; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstraintBounds
    {
        public float Min { get; set; }
        public float Max { get; set; }
        public ConstraintBounds(float min, float max) { Min = min; Max = max; }
    }
}
