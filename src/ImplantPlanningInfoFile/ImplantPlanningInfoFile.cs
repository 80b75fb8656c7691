/*
 * Holds DICOM series metadata and per-sleeve surgical-guide settings as public fields that
 * XmlSerializer can write and read; [Serializable] also lets binary formatting store the same
 * fields. Unset values are marked by sentinels: null for strings and nullable types, NaN for
 * floats, doubles and Vec3 vectors, and in some cases an empty string or a zero vector or matrix.
 * Read-only boolean properties, tagged XmlIgnore and ending in Specified, turn these sentinels
 * into the flag XmlSerializer checks before writing the matching member, so unset data is left out
 * of the XML instead of being written as NaN or an empty element. When the XML is read, a missing
 * element leaves the field at its initializer, so the sentinel survives the round trip.
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Linq.Expressions;

using System.Security.Cryptography;

using DentalBaseDotNet;
using DentalData;
using SurgicalGuide = DentalData.SurgicalGuide;

namespace ImplantPlanningInfoFile {
    /// <summary>
    /// Binary formatting writes every field whatever its Specified property says, so the NaN and
    /// null sentinels are stored as they are in that format.
    /// </summary>
    [Serializable()]
    public class ImplantPlanningDicomInfo {
        public string PatientName;
        public string PatientBirthDate;
        public string PatientSex;
        public string PatientID;
        public string SeriesInstanceUID;
        public string SeriesDateAndTime;
        public string StudyInstanceUID;
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add UIDs without creating the
        /// list first.
        /// </summary>
        public List<string> SOPInstanceUIDs = new List<string>();
        public String DicomHashValue;
        public String SecondDicomHashValue;
        public String SecondSeriesInstanceUID;
        public String SecondStudyInstanceUID;

        /// <summary>
        /// NaN means no reference value was recorded. For example, a bone value left at NaN is not
        /// written, while 1200 is written.
        /// </summary>
        public float ReferenceValueTissue = float.NaN;
        public float ReferenceValueBone = float.NaN;
        public float ReferenceValueTooth = float.NaN;

        public float DensityThreshold = float.NaN;

        /// <summary>
        /// Unset is NaN here as well, but the type is double, so its Specified check uses
        /// double.IsNaN.
        /// </summary>
        public double DicomMaximumSlicePositioningError = double.NaN;

        /// <summary>
        /// Vec3.NaN marks an unknown voxel size; see DicomVoxelSizeSpecified for the extra zero
        /// check.
        /// </summary>
        public Vec3 DicomVoxelSize = Vec3.NaN;

        public List<DicomDataIssuesInformation> DetectedDicomDataIssues = new List<DicomDataIssuesInformation>(); 


        /// <summary>
        /// XmlIgnore keeps these flags out of the XML. XmlSerializer reads them only to decide
        /// whether the matching member is written.
        /// </summary>
        [XmlIgnore()]
        public bool PatientNameSpecified { get { return PatientName != null; } }
        /// <summary>
        /// Unlike PatientName, which is tested only for null, an empty birth date also counts as
        /// unset. So "" for PatientName is written as an empty element, while "" for
        /// PatientBirthDate is left out.
        /// </summary>
        [XmlIgnore()]
        public bool PatientBirthDateSpecified { get { return !String.IsNullOrEmpty(PatientBirthDate); } }
        [XmlIgnore()]
        public bool PatientSexSpecified { get { return PatientSex != null; } }
        [XmlIgnore()]
        public bool PatientIDSpecified { get { return PatientID != null; } }
        [XmlIgnore()]
        public bool SeriesInstanceUIDSpecified { get { return SeriesInstanceUID != null; } }
        [XmlIgnore()]
        public bool SeriesDateAndTimeSpecified { get { return !String.IsNullOrEmpty(SeriesDateAndTime); } }
        [XmlIgnore()]
        public bool StudyInstanceUIDSpecified { get { return StudyInstanceUID != null; } }
        /// <summary>
        /// Counts entries, so an empty list is treated the same as no UIDs.
        /// </summary>
        [XmlIgnore()]
        public bool SOPInstanceUIDSpecified { get { return SOPInstanceUIDs.Count > 0; } }
        [XmlIgnore()]
        public bool ReferenceValueTissueSpecified { get { return !float.IsNaN(ReferenceValueTissue); } }
        [XmlIgnore()]
        public bool ReferenceValueBoneSpecified { get { return !float.IsNaN(ReferenceValueBone); } }
        [XmlIgnore()]
        public bool ReferenceValueToothSpecified { get { return !float.IsNaN(ReferenceValueTooth); } }
        [XmlIgnore()]
        public bool DicomHashValueSpecified { get { return DicomHashValue != null; } }
        [XmlIgnore()]
        public bool DensityThresholdSpecified { get { return !float.IsNaN(DensityThreshold); } }
        [XmlIgnore()]
        public bool DicomMaximumSlicePositioningErrorSpecified { get { return !double.IsNaN(DicomMaximumSlicePositioningError); } }
        /// <summary>
        /// A voxel size is written only if it is finite and not the zero vector. NaN, infinity and
        /// (0,0,0) are all treated as unknown.
        /// </summary>
        [XmlIgnore()]
        public bool DicomVoxelSizeSpecified { get { return !DicomVoxelSize.isNaN_Or_Infinity && !DicomVoxelSize.isZeroVector; } }
        [XmlIgnore()]
        public bool SecondDicomHashValueSpecified { get { return SecondDicomHashValue != null; } }
        [XmlIgnore()]
        public bool SecondSeriesInstanceUIDSpecified { get { return SecondSeriesInstanceUID != null; } }
        [XmlIgnore()]
        public bool SecondStudyInstanceUIDSpecified { get { return SecondStudyInstanceUID != null; } }
        [XmlIgnore()]
        public bool DetectedDicomDataIssuesSpecified {
            get {
                // Tests for null before Count, so a list set to null by a caller counts as empty
                // instead of throwing.
                return ((this.DetectedDicomDataIssues != null) && (this.DetectedDicomDataIssues.Count > 0));
            }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build the object before it
        /// fills the fields from XML.
        /// </summary>
        public ImplantPlanningDicomInfo() {

        }
    }


    /// <summary>
    /// Collects, for one sleeve, its catalogue identity, library signatures and check results, its
    /// placement values, and its geometry in both scan and DICOM coordinates.
    /// </summary>
    [Serializable()]
    public class SleeveAndKitInfo {
        public string SleeveName;
        public string SleeveCAMDescriptor;
        public string SleeveKeyword;
        public string SleeveInnerRadiusKeyword;
        public string SleeveInnerRadiusName;
        public string SleeveHeightKeyword;
        public string SleeveHeightName;
        public string SleeveLibrarySignature;
        /// <summary>
        /// The nullable bools hold three states: null means the check was not recorded, and only
        /// then is the element left out of the XML.
        /// </summary>
        public bool? SleeveLibrarySignatureWasCorrect;
        public bool? UsedSleeveLibraryWasLocallyAvailable;
        public string SleeveOriginalSTLChecksum;

        public string KitName;
        public string KitKeyword;
        public string KitLibrarySignature;
        public bool? KitLibrarySignatureWasCorrect;
        public bool? UsedKitLibraryWasLocallyAvailable;
        public string DrillProtocolName;
        public string DrillProtocolCAMDescriptor;
        public string DrillProtocolLibrarySignature;
        public bool? DrillProtocolLibrarySignatureWasCorrect;
        public bool? UsedDrillProtocolLibraryWasLocallyAvailable;

        /// <summary>
        /// This field has no initializer, so it starts at the type's default value.
        /// </summary>
        public SurgicalGuide.PositionProperty SleevePosition;
        /// <summary>
        /// Null means no offset was stored. Its flag is SleeveCurrentOffsetSpecified, and
        /// SleeveCurrentRotationSpecified plays the same role for SleeveRotation.
        /// </summary>
        public float? SleeveOffset;
        public float? SleeveRotation;

        /// <summary>
        /// Each geometric quantity is kept twice, once per coordinate system, and each copy starts
        /// at NaN until it is set.
        /// </summary>
        public Vec3 SleeveAxisOcclusalInScanCoordinates = Vec3.NaN;
        public Vec3 SleeveAxisOcclusalInDicomCoordinates = Vec3.NaN;
        public Vec3 SleeveAxisSleeveOrientationInScanCoordinates = Vec3.NaN;
        public Vec3 SleeveAxisSleeveOrientationInDicomCoordinates = Vec3.NaN;

        public Vec3 SleeveReferencePointInDicomCoordinates = Vec3.NaN;
        public Vec3 SleeveReferencePointInScanCoordinates = Vec3.NaN;

        public Vec3 SleeveRotationMarkerDirectionInScanCoordinates = Vec3.NaN;
        public Vec3 SleeveRotationMarkerDirectionInDicomCoordinates = Vec3.NaN;

        public Matrix4? MatrixSleeveGeometryInScanCoordinates;
        public Matrix4? MatrixSleeveGeometryInDicomCoordinates;




        [XmlIgnore()]
        public bool SleeveNameSpecified { get { return (this.SleeveName != null); } }
        /// <summary>
        /// An empty CAM descriptor counts as unset, the same as null. The neighbouring name and
        /// keyword fields are tested only for null.
        /// </summary>
        [XmlIgnore()]
        public bool SleeveCAMDescriptorSpecified { get { return !String.IsNullOrEmpty(SleeveCAMDescriptor); } }
        [XmlIgnore()]
        public bool SleeveKeywordSpecified { get { return (this.SleeveKeyword != null); } }
        [XmlIgnore()]
        public bool SleeveInnerRadiusKeywordSpecified { get { return (this.SleeveInnerRadiusKeyword != null); } }
        [XmlIgnore()]
        public bool SleeveInnerRadiusNameSpecified { get { return (this.SleeveInnerRadiusName != null); } }
        [XmlIgnore()]
        public bool SleeveHeightKeywordSpecified { get { return (this.SleeveHeightKeyword != null); } }
        [XmlIgnore()]
        public bool SleeveHeightNameSpecified { get { return (this.SleeveHeightName != null); } }
        [XmlIgnore()]
        public bool SleeveLibrarySignatureSpecified { get { return (this.SleeveLibrarySignature != null); } }
        [XmlIgnore()]
        public bool SleeveLibrarySignatureWasCorrectSpecified { get { return (this.SleeveLibrarySignatureWasCorrect != null); } }
        [XmlIgnore()]
        public bool UsedSleeveLibraryWasLocallyAvailableSpecified { get { return (this.UsedSleeveLibraryWasLocallyAvailable != null); } }
        [XmlIgnore()]
        public bool SleeveOriginalSTLChecksumSpecified { get { return (this.SleeveOriginalSTLChecksum != null); } }

        /// <summary>
        /// The cast to object makes this a plain null test on the reference and bypasses any ==
        /// overload the type declares. If the type is a value type, boxing gives a non-null object
        /// and the result is true.
        /// </summary>
        [XmlIgnore()]
        public bool SleevePositionSpecified { get { return ((object)this.SleevePosition != null); } }
        [XmlIgnore()]
        public bool SleeveCurrentOffsetSpecified { get { return (this.SleeveOffset != null); } }
        [XmlIgnore()]
        public bool SleeveCurrentRotationSpecified { get { return (this.SleeveRotation != null); } }

        /// <summary>
        /// Only NaN or infinite components suppress these vectors. Unlike DicomVoxelSize, a zero
        /// vector such as (0,0,0) is still written.
        /// </summary>
        [XmlIgnore()]
        public bool SleeveAxisOcclusalInScanCoordinatesSpecified { get { return (!SleeveAxisOcclusalInScanCoordinates.isNaN_Or_Infinity); } }
        [XmlIgnore()]
        public bool SleeveAxisOcclusalInDicomCoordinatesSpecified { get { return (!SleeveAxisOcclusalInDicomCoordinates.isNaN_Or_Infinity); } }
        [XmlIgnore()]
        public bool SleeveAxisSleeveOrientationInScanCoordinatesSpecified { get { return (!SleeveAxisSleeveOrientationInScanCoordinates.isNaN_Or_Infinity); } }
        [XmlIgnore()]
        public bool SleeveAxisSleeveOrientationInDicomCoordinatesSpecified { get { return (!SleeveAxisSleeveOrientationInDicomCoordinates.isNaN_Or_Infinity); } }

        [XmlIgnore()]
        public bool SleeveReferencePointInDicomCoordinatesSpecified { get { return (!SleeveReferencePointInDicomCoordinates.isNaN_Or_Infinity); } }
        [XmlIgnore()]
        public bool SleeveReferencePointInScanCoordinatesSpecified { get { return (!SleeveReferencePointInScanCoordinates.isNaN_Or_Infinity); } }
        [XmlIgnore()]
        public bool SleeveRotationMarkerDirectionInScanCoordinatesSpecified { get { return (!SleeveRotationMarkerDirectionInScanCoordinates.isNaN_Or_Infinity); } }
        [XmlIgnore()]
        public bool SleeveRotationMarkerDirectionInDicomCoordinatesSpecified { get { return (!SleeveRotationMarkerDirectionInDicomCoordinates.isNaN_Or_Infinity); } }

        [XmlIgnore()]
        public bool KitNameSpecified { get { return (this.KitName != null); } }
        [XmlIgnore()]
        public bool KitKeywordSpecified { get { return (this.KitKeyword != null); } }
        [XmlIgnore()]
        public bool KitLibrarySignatureSpecified { get { return (this.KitLibrarySignature != null); } }
        [XmlIgnore()]
        public bool KitLibrarySignatureWasCorrectSpecified { get { return (this.KitLibrarySignatureWasCorrect != null); } }
        [XmlIgnore()]
        public bool UsedKitLibraryWasLocallyAvailableSpecified { get { return (this.UsedKitLibraryWasLocallyAvailable != null); } }
        /// <summary>
        /// The drill protocol name and CAM descriptor treat "" as unset. The drill protocol
        /// signature below is tested only for null.
        /// </summary>
        [XmlIgnore()]
        public bool DrillProtocolNameSpecified { get { return (!string.IsNullOrEmpty(this.DrillProtocolName)); } }
        [XmlIgnore()]
        public bool DrillProtocolCAMDescriptorSpecified { get { return (!string.IsNullOrEmpty(this.DrillProtocolCAMDescriptor)); } }
        [XmlIgnore()]
        public bool DrillProtocolLibrarySignatureSpecified { get { return (this.DrillProtocolLibrarySignature != null); } }
        [XmlIgnore()]
        public bool DrillProtocolLibrarySignatureWasCorrectSpecified { get { return (this.DrillProtocolLibrarySignatureWasCorrect != null); } }
        [XmlIgnore()]
        public bool UsedDrillProtocolLibraryWasLocallyAvailableSpecified { get { return (this.UsedDrillProtocolLibraryWasLocallyAvailable != null); } }

        /// <summary>
        /// A matrix is written only if it is present, finite and not all zero. For example, null,
        /// any NaN entry, or a zero matrix (which could not be a valid placement transform) each
        /// return false.
        /// </summary>
        [XmlIgnore()]
        public bool MatrixSleeveGeometryInScanCoordinatesSpecified {
            get {
                if (MatrixSleeveGeometryInScanCoordinates == null || MatrixSleeveGeometryInScanCoordinates.Value.isNaN_Or_Infinity) {
                    return false;
                }
                // Reached only after the null and NaN checks pass, so .Value here is safe to read.
                if (MatrixSleeveGeometryInScanCoordinates.Value.isZero) {
                    return false;
                }
                return true;
            }
        }

        [XmlIgnore()]
        public bool MatrixSleeveGeometryInDicomCoordinatesSpecified {
            get {
                if (MatrixSleeveGeometryInDicomCoordinates == null || MatrixSleeveGeometryInDicomCoordinates.Value.isNaN_Or_Infinity) {
                    return false;
                }
                if (MatrixSleeveGeometryInDicomCoordinates.Value.isZero) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Needed by XmlSerializer for the same reason as the DICOM info constructor. All vector
        /// fields start at NaN through their initializers.
        /// </summary>
        public SleeveAndKitInfo() {

        }
    }

}
