/*
 * Defines the XML data model of an implant planning info file. A root object holds the project
 * identity, safety distances, transforms, patient direction vectors, DICOM data, implant and
 * anchor pin lists, file lists, and optional jawbone and prosthesis bottom sections. Each optional
 * member uses a sentinel (null, NaN, or an empty list or string) to mean absent. A matching
 * get-only XxxSpecified property turns that sentinel into the flag XmlSerializer checks before
 * writing the member. Field initializers run before deserialization fills the fields, so a member
 * missing from the read XML keeps its sentinel, and the same Specified check reports whether it
 * was present.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;

namespace ImplantPlanningInfoFile
{
    /// <summary>
    /// Compatibility versions of the .implantPlanningInfo file that the CAD reads.
    /// </summary>
    public enum ImplantPlanningInfoCompatibilityVersionCAD
    {
        /// <summary>
        /// The root stores these values as a plain number in an int? field, so Version2019_0 is
        /// written as 1.
        /// </summary>
        Version2017_2 = 0,
        Version2019_0 = 1
    }

    /// <summary>
    /// The root of the .implantPlanningInfo file.
    /// XmlSerializer writes public fields; an optional member is written only when its
    /// "&lt;Name&gt;Specified" property is true.
    /// </summary>
    [Serializable]
    public partial class ImplantPlanningInfo
    {
        /// <summary>
        /// These strings have no Specified flag: XmlSerializer omits an element for null but writes
        /// an empty string as an empty element.
        /// </summary>
        public string ProjectName;
        public string ProjectGUID;
        /// <summary>
        /// ImplantPlanningInfoCompatibilityVersionCAD as a number; null when the writer gave none.
        /// </summary>
        public int? CurrentImplantPlanningInfoCompatibilityVersionCAD;
        public string JawThatWasUsedForPlanning;
        /// <summary>
        /// A null value means the user made no choice, and the element is omitted because
        /// UserDecidedToPlanOnUpperJawSpecified is then false.
        /// </summary>
        public bool? UserDecidedToPlanOnUpperJaw;
        /// <summary>
        /// This field has no Specified flag, so XmlSerializer writes it even when null, as an
        /// element marked xsi:nil.
        /// </summary>
        public bool? OriginatesFromDualJawCase;
        /// <summary>
        /// NaN is the absent marker: left at NaN, SafetyDistanceSpecified is false and nothing is
        /// written. After setting it to 2.0, the flag is true and the value is written. A file
        /// without the element reads back as NaN.
        /// </summary>
        public double SafetyDistance = double.NaN;
        public double SafetyDistanceAnchorPins = double.NaN;
        /// <summary>
        /// Like OriginatesFromDualJawCase, this matrix has no Specified flag, so a null value is
        /// written as a nil element rather than omitted.
        /// </summary>
        public Matrix4? TiltProjectMatrix;
        public Matrix4? DicomBoundingBoxInDicomCoordinatesTransformationFromStandardBox;
        public Matrix4? DicomBoundingBoxInScanCoordinatesTransformationFromStandardBox;
        /// <summary>
        /// Vec3.NaN is the absent marker for each direction vector; the Specified properties below
        /// reject any vector that isNaN_Or_Infinity reports.
        /// </summary>
        public Vec3 PatientAxialDirectionInDicomCoordinates = Vec3.NaN;
        public Vec3 PatientLeftDirectionInDicomCoordinates = Vec3.NaN;
        public Vec3 PatientViewDirectionInDicomCoordinates = Vec3.NaN;
        public Vec3 PatientAxialDirectionInScanCoordinates = Vec3.NaN;
        public Vec3 PatientLeftDirectionInScanCoordinates = Vec3.NaN;
        public Vec3 PatientViewDirectionInScanCoordinates = Vec3.NaN;
        /// <summary>
        /// These two objects are created by the initializer, so they are non-null and written even
        /// when nothing was filled in.
        /// </summary>
        public ImplantPlanningDicomInfo DicomInformation = new ImplantPlanningDicomInfo();
        public DicomRegistrationInformationOutput DicomRegistrationInformation = new DicomRegistrationInformationOutput();
        /// <summary>
        /// No Specified flag here: null is omitted, but an empty list is written as an empty
        /// element.
        /// </summary>
        public List<DentalData.ImplantPlanning.ToothSetup> GeneralToothInformation;
        /// <summary>
        /// These lists start empty rather than null, so callers can add to them without a null
        /// check.
        /// </summary>
        public List<ImplantInfo> ImplantInfos = new List<ImplantInfo>();
        public List<AnchorPinInfo> AnchorPinInfos = new List<AnchorPinInfo>();
        public List<ImplantPlanningInputFile> ImplantPlanningInputFiles;
        public List<ImplantPlanningOutputFile> ImplantPlanningOutputFileList = new List<ImplantPlanningOutputFile>();
        public List<VirtualToothExtractionMeshInformation> VirtualToothExtractionInformations;
        public DesignInfoFileXML.DesignInfo ToothModelDesignInfoInScanCoordinates;
        public DesignInfoFileXML.DesignInfo ToothModelDesignInfoInInDicomCoordinates;
        public ImplantPlanningPanoramicCurveObjectInformation PanoramicCurveInfos;
        public ImplantPlanningJawboneInformation JawboneInformation;
        public ImplantPlanningProsthesisBottomInformation ProsthesisBottomInfo;
        public bool? UsageOfDrillProtocolsWithAllowedOverdrilling;
        public bool? UserAcceptedUsageOfProtocolsWithAllowedOverdrillingAboveSafetyDistance;
        public bool? UserAcceptedUsageOfProtocolsWithAllowedUnderdrilling;

        /// <summary>
        /// XmlIgnore keeps the flag itself out of the XML. Being get-only, it is computed from the
        /// field on each write instead of being stored, so it cannot disagree with the value.
        /// </summary>
        [XmlIgnore]
        public bool CurrentImplantPlanningInfoCompatibilityVersionCADSpecified { get { return CurrentImplantPlanningInfoCompatibilityVersionCAD.HasValue; } }
        [XmlIgnore]
        public bool UserDecidedToPlanOnUpperJawSpecified { get { return UserDecidedToPlanOnUpperJaw.HasValue; } }
        [XmlIgnore]
        public bool SafetyDistanceSpecified { get { return !double.IsNaN(SafetyDistance); } }
        [XmlIgnore]
        public bool SafetyDistanceAnchorPinsSpecified { get { return !double.IsNaN(SafetyDistanceAnchorPins); } }
        [XmlIgnore]
        public bool DicomBoundingBoxInDicomCoordinatesTransformationFromStandardBoxSpecified { get { return DicomBoundingBoxInDicomCoordinatesTransformationFromStandardBox.HasValue; } }
        [XmlIgnore]
        public bool DicomBoundingBoxInScanCoordinatesTransformationFromStandardBoxSpecified { get { return DicomBoundingBoxInScanCoordinatesTransformationFromStandardBox.HasValue; } }
        [XmlIgnore]
        public bool PatientAxialDirectionInDicomCoordinatesSpecified { get { return !PatientAxialDirectionInDicomCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool PatientLeftDirectionInDicomCoordinatesSpecified { get { return !PatientLeftDirectionInDicomCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool PatientViewDirectionInDicomCoordinatesSpecified { get { return !PatientViewDirectionInDicomCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool PatientAxialDirectionInScanCoordinatesSpecified { get { return !PatientAxialDirectionInScanCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool PatientLeftDirectionInScanCoordinatesSpecified { get { return !PatientLeftDirectionInScanCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool PatientViewDirectionInScanCoordinatesSpecified { get { return !PatientViewDirectionInScanCoordinates.isNaN_Or_Infinity; } }
        /// <summary>
        /// Null and empty both count as absent, so an empty list is not written and reads back as
        /// null, not as an empty list.
        /// </summary>
        [XmlIgnore]
        public bool ImplantPlanningInputFilesSpecified { get { return ImplantPlanningInputFiles != null && ImplantPlanningInputFiles.Count > 0; } }
        [XmlIgnore]
        public bool VirtualToothExtractionInformationsSpecified { get { return VirtualToothExtractionInformations != null && VirtualToothExtractionInformations.Count > 0; } }
        [XmlIgnore]
        public bool ToothModelDesignInfoInScanCoordinatesSpecified { get { return ToothModelDesignInfoInScanCoordinates != null; } }
        [XmlIgnore]
        public bool ToothModelDesignInfoInInDicomCoordinatesSpecified { get { return ToothModelDesignInfoInInDicomCoordinates != null; } }
        [XmlIgnore]
        public bool PanoramicCurveInfosSpecified { get { return PanoramicCurveInfos != null; } }
        [XmlIgnore]
        public bool JawboneInformationSpecified { get { return JawboneInformation != null; } }
        [XmlIgnore]
        public bool ProsthesisBottomInfoSpecified { get { return ProsthesisBottomInfo != null; } }
        [XmlIgnore]
        public bool UsageOfDrillProtocolsWithAllowedOverdrillingSpecified { get { return UsageOfDrillProtocolsWithAllowedOverdrilling.HasValue; } }
        [XmlIgnore]
        public bool UserAcceptedUsageOfProtocolsWithAllowedOverdrillingAboveSafetyDistanceSpecified { get { return UserAcceptedUsageOfProtocolsWithAllowedOverdrillingAboveSafetyDistance.HasValue; } }
        [XmlIgnore]
        public bool UserAcceptedUsageOfProtocolsWithAllowedUnderdrillingSpecified { get { return UserAcceptedUsageOfProtocolsWithAllowedUnderdrilling.HasValue; } }
    }

    /// <summary>
    /// Jawbone meshes of the planning and the bone reduction masks.
    /// </summary>
    [Serializable]
    public class ImplantPlanningJawboneInformation
    {
        /// <summary>
        /// The plain strings in this class are written whenever non-null. Only the reduced mesh
        /// name also treats an empty string as absent.
        /// </summary>
        public string JawboneMeshFilename;
        public string JawboneMeshLoadedFilename;
        public string JawboneMeshLoadedSHA256FileHash;
        public string JawboneReducedMeshFilename;
        /// <summary>
        /// This threshold has no Specified flag, so a NaN default is written as the text NaN rather
        /// than omitted.
        /// </summary>
        public double IsosurfaceThresholdUsedForAutomaticJawboneSegmentation = double.NaN;
        public bool? AutomaticJawboneSegmentationWasManuallyModified;
        public bool? JawboneMeshWasManuallyModified;
        public List<DentalData.ImplantPlanning.BoneReductionMaskInformation> BoneReductionMaskInformation;

        /// <summary>
        /// Checks IsNullOrEmpty, so an empty name is omitted and reads back as null.
        /// </summary>
        [XmlIgnore]
        public bool JawboneReducedMeshFilenameSpecified { get { return !string.IsNullOrEmpty(JawboneReducedMeshFilename); } }
        [XmlIgnore]
        public bool AutomaticJawboneSegmentationWasManuallyModifiedSpecified { get { return AutomaticJawboneSegmentationWasManuallyModified.HasValue; } }
        [XmlIgnore]
        public bool JawboneMeshWasManuallyModifiedSpecified { get { return JawboneMeshWasManuallyModified.HasValue; } }
        [XmlIgnore]
        public bool BoneReductionMaskInformationSpecified { get { return BoneReductionMaskInformation != null && BoneReductionMaskInformation.Count > 0; } }
    }

    /// <summary>
    /// Selection of the prosthesis bottom: splines with their directions, or feature labels (Base64).
    /// </summary>
    [Serializable]
    public class ImplantPlanningProsthesisBottomInformation
    {
        /// <summary>
        /// Each inner list is one spline of points. The outer list is omitted when null or empty.
        /// </summary>
        public List<List<Vec3>> ProsthesisBottomSelectionSplinesInScanCoordinates;
        /// <summary>
        /// Unlike the splines, the direction lists have no Specified flag and are written whenever
        /// non-null, even when empty.
        /// </summary>
        public List<List<Vec3>> ProsthesisBottomSelectionSplineDirectionsInScanCoordinates;
        public string ProsthesisBottomSelectionFeatureLabels;

        [XmlIgnore]
        public bool ProsthesisBottomSelectionSplinesInScanCoordinatesSpecified { get { return ProsthesisBottomSelectionSplinesInScanCoordinates != null && ProsthesisBottomSelectionSplinesInScanCoordinates.Count > 0; } }
        [XmlIgnore]
        public bool ProsthesisBottomSelectionFeatureLabelsSpecified { get { return !string.IsNullOrEmpty(ProsthesisBottomSelectionFeatureLabels); } }
    }

    /// <summary>
    /// Holds the public key that the XML signature of an .implantPlanningInfo file is verified
    /// against. The key is not part of this source tree, so K is null: verification cannot
    /// succeed and every file is refused.
    /// </summary>
    public static class ImplantPlanningInfoFileManager
    {
        /// <summary>
        /// K is static readonly, so the null assigned here cannot be replaced after type
        /// initialization, and every reader of K gets null.
        /// </summary>
        public static readonly string K = null;
    }
}
