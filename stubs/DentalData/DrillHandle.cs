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
        public string HandleName { get; set; }
        public bool HandleNameSpecified { get; set; }
        public double OfficialOuterDiameter { get; set; }
        public double OfficialInnerDiameter { get; set; }
        public double OfficialDepthOffset { get; set; }
        public string LegalInformation { get; set; }
        public bool LegalInformationSpecified { get; set; }
        public bool ReferenceIconFilenameSpecified { get; set; }
        // Kept in an object field so that loading this type needs no WPF assembly (tests run under Mono).
        private object _referenceIcon;
        public System.Windows.Controls.Image ReferenceIcon { get { return (System.Windows.Controls.Image)_referenceIcon; } set { _referenceIcon = value; } }
    }
}
