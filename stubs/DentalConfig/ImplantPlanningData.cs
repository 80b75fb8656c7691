// Stand-in for the host program's DentalConfig.ImplantPlanningData; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
namespace DentalConfig
{
    [System.Serializable]
    public class ImplantPlanningData
    {
        /// <summary>A DICOM dataset of the prosthesis of one jaw (dual-scan planning): its scan and the series chosen from it.</summary>
        public class ProsthesisDICOMInfo
        {
            public DentalData.DicomScan DicomScan { get; set; }

            public DentalBaseDotNet.DicomSeries SelectedDicomSeries { get; set; }
        }

        public bool HasProsthesisDICOMInfoForStaticJaw => ProsthesisDICOMInfoForStaticJaw != null;

        public bool HasProsthesisDICOMInfoForMovingJaw => ProsthesisDICOMInfoForMovingJaw != null;

        public ProsthesisDICOMInfo ProsthesisDICOMInfoForStaticJaw { get; set; }

        public ProsthesisDICOMInfo ProsthesisDICOMInfoForMovingJaw { get; set; }
        public static bool AreTwoMatricesEqual(DentalBaseDotNet.Matrix4 a, DentalBaseDotNet.Matrix4 b) { return a == b; }
        public IReadOnlyList<DentalData.ImplantPlanning.BoneReductionMaskInformation> LowerJawBoneReductionMasks { get; set; }
        public IReadOnlyList<DentalData.ImplantPlanning.BoneReductionMaskInformation> UpperJawBoneReductionMasks { get; set; }
        public Dictionary<DentalData.ImplantPlanning.AnchorPin, DentalBaseDotNet.TextObject> AnchorPinTextObjects { get; set; }
        public Dictionary<DentalData.ImplantPlanning.PlanningImplant, DentalBaseDotNet.TextObject> ImplantTextObjects { get; set; }
        public static int ImplantPlanningSplineType { get; set; }
        public string DicomHeadScanFullHash { get; set; }
        public List<string> DicomSeriesImageUIDs { get; set; }
        public DentalBaseDotNet.SplineCurveDrawingInterface ImplantJawRidgeSplineCurve { get; set; }
        public bool IsDualJawPlanning { get; set; }
        public DentalBaseDotNet.Vec3 JawAxisFront { get; set; }
        public DentalBaseDotNet.Vec3 JawAxisTop { get; set; }
        public DentalBaseDotNet.CPlane JawPlane { get; set; }
        public DentalBaseDotNet.Vec3 JawPlanePosition { get; set; }
        public bool JawRidgeSplineCurveAvailable { get; set; }
        public double SafetyDistanceAnchorPins { get; set; }
        public double SafetyDistanceInvasiveParts { get; set; }
        public DentalData.JawType SelectedJawForPlanning { get; set; }
        public bool UsageOfDrillProtocolsWithAllowedOverdrilling { get; set; }
        public List<string> UsedDicomSeriesUID { get; set; } = new List<string>();
        public bool UserAcceptedUsageOfProtocolsWithAllowedOverdrillingAboveSafetyDistance { get; set; }
        public bool UserAcceptedUsageOfProtocolsWithAllowedUnderdrilling { get; set; }
        public bool? UserDecidedToPlanOnUpperJaw { get; set; }
        public Dictionary<DentalData.ImplantPlanning.PlanningImplant, DentalBaseDotNet.CanvasObject> ImplantDirectionObjects { get; set; }
        public DentalBaseDotNet.InspectionModeState CurrentInspectionModeState { get; set; }
        public bool JawRidgeSplineCurveWasDeletedAndMustBeGeneratedInJawRidgeDefinitionProcessorAgain { get; set; }
        public bool PlanningIsApproved { get; set; }
        public DentalData.ImplantPlanning.DicomRegistrationInformation RegistrationInformation { get; set; }
        public DentalData.ImplantPlanning.DicomRegistrationInformation RegistrationInformationForMovingJaw { get; set; }
        public DentalData.JawType SelectedJawForSurgicalGuideWorkflow { get; set; }
        public bool AutomaticPanoramicCurveDetection { get; set; }
        public event System.Action OnAutomaticPanoramicCurveDetectionChangedEvent;
        public event System.Action<object> OnSplineCurveStateChangedEvent;
        public DentalBaseDotNet.Vec3 DicomCenter { get; set; }
        public DentalBaseDotNet.Vec3 JawAxisLeft { get; set; }
        public float PanoramaThickness { get; set; }
        // Derives JawRidgeSplineCurveAvailable from the spline and tells the listeners.
        public void UpdateJawRidgeSplineCurveState() { JawRidgeSplineCurveAvailable = ImplantJawRidgeSplineCurve != null && ImplantJawRidgeSplineCurve.ControlPointCount > 1; OnSplineCurveStateChangedEvent?.Invoke(this); }
        public System.Collections.Generic.List<DentalData.Tooth> SleeveHasCollisionWithPossibleBaseMeshButUserProceeds { get; set; }
    }
}
