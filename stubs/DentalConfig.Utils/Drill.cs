// Stand-in for the host program's DentalConfig.Utils.Drill; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class Drill : DentalData.SurgicalGuide.ISurgicalKitComponent
    {
        public System.Drawing.Color? ReferenceColor { get; set; }

        public bool ReferenceColorSpecified { get; set; }

        public System.Drawing.Color? ReferenceColor2 { get; set; }

        public bool ReferenceColor2Specified { get; set; }

        public double DrillDiameter { get; set; }

        public bool DrillDiameterSpecified { get; set; }

        public double DrillLength { get; set; }

        public bool DrillLengthSpecified { get; set; }
        public string DisplayInformationDescriptorForSelectedWithoutKeywords { get; set; }
        public string LegalInformation { get; set; }
        public bool LegalInformationSpecified { get; set; }
    }
}
