// Stand-in for the host program's DentalData.SurgicalGuide.Kit; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class Kit
    {
        public bool IsSigned { get; set; }
        public string KitKeyword { get; set; }
        public void LoadToTooth(DentalData.Scene scene, DentalData.Tooth tooth) { }
        public void RemoveFromTooth(DentalData.Tooth tooth) { }
    }
}
