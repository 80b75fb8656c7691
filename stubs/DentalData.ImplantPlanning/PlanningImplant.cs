// Stand-in for the host program's DentalData.ImplantPlanning.PlanningImplant; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData.ImplantPlanning
{
    public class PlanningImplant : ImplantPlanningToothPart, IImplantInformation
    {
        public void UpdateCollisionHullAndSafetyDistanceObject() { }
        public void DeattachViewerObjectFromPlanningImplant(DentalBaseDotNet.ViewerObject viewerObject) { }
        public DentalBaseDotNet.Vec3 ApicalCenterPoint { get; set; }
        public DentalBaseDotNet.Vec3 AxisUp { get; set; }
        public ToothPart SafetyDistanceObject { get; set; }
        public ToothPart CollisionHullObject_InternalForCollisionDetection { get; set; }
        public void AdoptDeprecatedAttachedPartsAndClearOldList() { }
        public List<DentalBaseDotNet.ViewerObject> AttachedViewerObjects { get; } = new List<DentalBaseDotNet.ViewerObject>();
        public bool IsAttachedViewerObject(DentalBaseDotNet.ViewerObject viewerObject) => AttachedViewerObjects.Contains(viewerObject);
        public void DeattachViewerObject(DentalBaseDotNet.ViewerObject viewerObject) { AttachedViewerObjects.Remove(viewerObject); }
        public void AttachViewerObjectToPlanningImplant(DentalBaseDotNet.ViewerObject viewerObject) { AttachedViewerObjects.Add(viewerObject); }
        public void UpdateVisualization() { }
        public bool IsSelected { get; set; }
        public PlanningImplant() { }
        // A copy of the part for another scene: the part type is taken over.
        public PlanningImplant(DentalData.ToothPart source, DentalData.Scene scene) { PartType = source.PartType; Scene = scene; }
        public string Model { get; set; }
        public double LengthOfficial { get; set; }
        public double DiameterBodyOfficial { get; set; }
        public double DiameterPlatformOfficial { get; set; }
        public bool IsPlaceholderImplant { get; set; }
        public int ToothNumber { get; set; }
        public string ToothNumberForDisplay { get; set; }
        public double LengthCalculated { get; set; }
        public double DiameterCalculated { get; set; }
        public bool IsSurgicalGuideOutputDataGeneratedForMe { get; set; }
        public DentalBaseDotNet.Vec3 ImplantCenter { get; set; }
        public int QuadrantCoefficient { get; set; }
    }
}
