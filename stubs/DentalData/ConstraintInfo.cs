// Stand-in for the host program's DentalData.ConstraintInfo; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstraintInfo
    {
        public System.Collections.Generic.List<int> TeethFdi { get; set; }
        public string ConstraintName { get; set; }
        public int ConstraintId { get; set; }
        public ConstraintBounds Bounds { get; set; }
        public float Value { get; set; }
        public ConstraintInfo(System.Collections.Generic.List<int> teethFdi, string constraintName, int constraintId, ConstraintBounds bounds, float value) { TeethFdi = teethFdi; ConstraintName = constraintName; ConstraintId = constraintId; Bounds = bounds; Value = value; }
    }
}
