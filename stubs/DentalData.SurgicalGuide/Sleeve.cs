// Stand-in for the host program's DentalData.SurgicalGuide.Sleeve; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class Sleeve
    {

        public bool IsSigned { get; set; }
        public bool AllFileSignaturesMatch(object partInfos = null) { return false; }
        public bool AllPartInfosAreSigned() { return false; }
        public DentalBaseDotNet.Vec3? AxisAsymmetricInCurrentScene { get; set; }
        public DentalBaseDotNet.Vec3? AxisOcclusalInCurrentScene { get; set; }
        public DentalBaseDotNet.Vec3? AxisRotationMarkerInCurrentScene { get; set; }

        public DentalBaseDotNet.Vec3? ReferencePointInCurrentScene { get; set; }
        public bool? HasDrillProtocol { get; set; }
        public float? ManualRotationAngle { get; set; }
        public float? PositionOffset { get; set; }
        public string SleeveKeyword { get; set; }
        public string SleeveHeightKeyword { get; set; }
        public string SleeveInnerRadiusKeyword { get; set; }
        // Placing the sleeve's mesh is engine work; the tooth is kept so that RemoveFromTooth finds it.
        private DentalData.Tooth _tooth;
        public void LoadSleeveToTooth(DentalData.Tooth tooth, PositionProperty position, float? offset, float? rotation, object sleeveHeight, DentalBaseDotNet.Vec3 rotationVector) { _tooth = tooth; }
        public void LoadSleeveFullDrillProtocolToTooth(DentalData.Tooth tooth, string kitKeyword, DentalData.ImplantConfig implantConfig, DrillProtocol drillProtocol, float? rotation, object sleeveHeight, DentalBaseDotNet.Vec3 rotationVector) { _tooth = tooth; }
        public void RemoveFromTooth()
        {
            if (_tooth?.SurgicalGuideConfiguration?.Sleeve == this)
                _tooth.SurgicalGuideConfiguration.Sleeve = null;
            _tooth = null;
        }
        public bool SleeveInnerRadiusKeywordSpecified => SleeveInnerRadiusKeyword != null;
        public bool SleeveHeightKeywordSpecified => SleeveHeightKeyword != null;
        public System.Drawing.Color? SleeveReferenceColor { get; set; }
        public string DisplayInformationDescriptorForSelectedWithoutKeywords { get; set; }

        public string LegalInformation { get; set; }

        public bool LegalInformationSpecified { get; set; }

        public double? OfficialHeight { get; set; }

        public double? OfficialInnerDiameter { get; set; }

        public double? OfficialDiameterBody { get; set; }

        public bool OfficialDiameterBodySpecified { get; set; }

        public bool? CanBePositionedFreely { get; set; }

        public double? TotalDrillHeightCalculated { get; set; }

        public bool SleeveReferenceColorSpecified { get; set; }

        public System.Windows.Media.Imaging.BitmapSource SupplierIconSource { get; set; }
        public DentalBaseDotNet.Vec3? AxisOcclusal { get; set; }
        public bool AxisOcclusalSpecified { get; set; }
        public DentalBaseDotNet.Vec3? AxisAsymmetric { get; set; }
        public bool AxisAsymmetricSpecified { get; set; }
        public PositionProperty SleevePosition { get; set; }
    }
}
