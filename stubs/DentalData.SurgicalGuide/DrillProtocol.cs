// Stand-in for the host program's DentalData.SurgicalGuide.DrillProtocol; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class DrillProtocol
    {
        public bool IsSigned { get; set; }
        public void LoadToTooth(DentalData.Tooth tooth) { }
        public void RemoveFromTooth() { }
    }
}
