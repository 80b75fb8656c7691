// Stand-in for the host program's DentalData.SurgicalGuide.PositionProperty; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class PositionProperty
    {
        public double? OffsetSleeveReferenceToImplantBoneLevel { get; set; }
    }
}
