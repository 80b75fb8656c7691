// Stand-in for the host program's DentalData.ImplantPlanning.AnchorPin; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class AnchorPin : ImplantPlanningToothPart
    {
        public string PinIndex { get; set; }

        public Tooth ArtificialTooth { get; set; }
        public ImplantConfig FixationConfig { get; set; }
        public ImplantConfigSet ImplantConfigSetForThisPart { get; set; }
        public DentalData.ImplantPlanning.AnchorPinSafetyDistanceObject SafetyDistanceObject { get; set; }
        public void UpdateVisualization() { }
        public bool IsCurrentlySelected { get; set; }
        public DentalBaseDotNet.Vec3 AxisUp { get; set; }
        public AnchorPin() { }
        // A copy of the part for another scene: the part type is taken over.
        public AnchorPin(DentalData.ToothPart source, DentalData.Scene scene) { PartType = source.PartType; Scene = scene; }
        public string PinIndexWithArrow { get; set; }
        // Parts linked to the pin are kept by the host; the stand-in has none.
        public DentalData.ToothPart GetAssociatedPartOfType(DentalData.ToothPartType type) { return null; }
        public double LengthCalculated { get; set; }
        public System.Drawing.Color ManufacturerColor { get; set; }
        public DentalData.ToothPart CollisionHullObject_InternalForCollisionDetection { get; set; }
    }
}
