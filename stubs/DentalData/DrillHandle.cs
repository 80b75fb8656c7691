// Stand-in for the host program's DentalData.DrillHandle; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DrillHandle : DentalData.SurgicalGuide.ISurgicalKitComponent
    {
        public System.Drawing.Color? ReferenceColor { get; set; }

        public bool ReferenceColorSpecified { get; set; }

        public System.Drawing.Color? ReferenceColor2 { get; set; }

        public bool ReferenceColor2Specified { get; set; }

        public double? DepthOffset { get; set; }

        public bool DepthOffsetSpecified { get; set; }
    }
}
