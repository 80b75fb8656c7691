// Stand-in for the host program's DentalData.ImplantPlanning.AnchorPin; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class AnchorPin : ImplantPlanningToothPart
    {
        public string PinIndexWithArrow { get; set; }

        public Tooth ArtificialTooth { get; set; }
    }
}
