// Stand-in for the host program's DentalConfig.Utils.TissuePunch; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class TissuePunch : DentalData.SurgicalGuide.ISurgicalKitComponent
    {
        public System.Drawing.Color? ReferenceColor { get; set; }

        public bool ReferenceColorSpecified { get; set; }

        public System.Drawing.Color? ReferenceColor2 { get; set; }

        public bool ReferenceColor2Specified { get; set; }

        public double TissuePunchDiameter { get; set; }

        public bool TissuePunchDiameterSpecified { get; set; }
    }
}
