// Stand-in for the host program's DentalData.SurgicalGuide.Sleeve; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class Sleeve
    {
        public string DisplayInformationDescriptorForSelectedWithoutKeywords { get; set; }

        public string LegalInformation { get; set; }

        public bool LegalInformationSpecified { get; set; }

        public double? OfficialHeight { get; set; }

        public double? OfficialInnerDiameter { get; set; }

        public double? OfficialDiameterBody { get; set; }

        public bool OfficialDiameterBodySpecified { get; set; }

        public bool? CanBePositionedFreely { get; set; }

        public bool IsSigned { get; set; }

        public double? TotalDrillHeightCalculated { get; set; }

        public System.Drawing.Color? SleeveReferenceColor { get; set; }

        public bool SleeveReferenceColorSpecified { get; set; }

        public DentalBaseDotNet.Vec3? ReferencePointInCurrentScene { get; set; }

        public System.Windows.Media.Imaging.BitmapSource SupplierIconSource { get; set; }
    }
}
