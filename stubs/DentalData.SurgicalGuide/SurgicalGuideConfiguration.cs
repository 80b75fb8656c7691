// Stand-in for the host program's DentalData.SurgicalGuide.SurgicalGuideConfiguration; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    [System.Serializable]
    public class SurgicalGuideConfiguration
    {
        public Sleeve Sleeve { get; set; }
        public Kit SurgicalKitData { get; set; }
        public DrillProtocol DrillProtocol { get; set; }
        public SurgicalGuideConfiguration CloneShallow() => (SurgicalGuideConfiguration)MemberwiseClone();
        public DentalConfig.Utils.Drill Drill { get; set; }
        public DentalData.DrillHandle DrillHandle { get; set; }
    }
}
