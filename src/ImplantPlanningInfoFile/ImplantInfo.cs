/*
 * Plain data records for an implant planning file, laid out for XmlSerializer. ImplantInfo holds
 * one planned implant with its optional stock abutment and abutment interface, next to records for
 * density reference values, a registration mesh and a point-pair alignment. In ImplantInfo most
 * values start as null, NaN or -1. Each is written only when its companion XxxSpecified property
 * returns true, and those properties carry XmlIgnore, so they steer the output without appearing
 * in it. Vectors and matrices are also tested for NaN, infinity or an all-zero matrix, so such
 * geometry is left out of the XML.
 */
using DentalBaseDotNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImplantPlanningInfoFile
{
    /// <summary>
    /// Three field groups (implant, stock abutment, abutment interface) repeat one pattern: a
    /// library entry descriptor, a signature with two nullable flags, a checksum string, and a
    /// geometry matrix in scan and DICOM coordinates. Nothing here ties the groups together, so any
    /// subset can be filled. ToothNumberFDI starts at -1 and has no Specified companion, so it is
    /// always written, -1 included.
    /// </summary>
    [Serializable]
    public class ImplantInfo
    {
        //ImplantInfo
        public string ImplantLibraryEntryDescriptor = null;
        /// <summary>
        /// Only null counts as absent here, so an empty string is still written as an empty
        /// element. Compare ImplantCompatibilityID.
        /// </summary>
        public string ImplantID = null;

        /// <summary>
        /// Unlike the other strings, this one is also dropped when empty, because its flag uses
        /// IsNullOrEmpty. On write, an empty string and null give the same XML, and reading such a
        /// file back leaves null.
        /// </summary>
        public string ImplantCompatibilityID = null;
        /// <summary>
        /// Written only with at least one entry. For null, ImplantConnectionIDs?.Count yields null
        /// and null &gt; 0 is false, so null and an empty list both stay out of the XML, and
        /// reading back gives null rather than an empty list.
        /// </summary>
        public List<string> ImplantConnectionIDs = null;

        /// <summary>
        /// These nullable doubles are tested only with HasValue. A NaN stored here is still
        /// written, unlike the three reference offsets below.
        /// </summary>
        public double? ImplantOfficialLength = null;
        public double? ImplantOfficialDiameter = null;
        public double? ImplantOfficialBodyDiameter = null;

        /// <summary>
        /// Same rule as the official sizes: present means written, whatever the number, NaN
        /// included.
        /// </summary>
        public double? BoneHeightOffset = null;
        public double? BoneLevelToCatalogOffset = null;

        public double? ReferenceHeightOffset = null;
        public double? ReferenceRotationOffset = null;
        public double? RotationMarkerToReferenceOffset = null;
        /// <summary>
        /// Any assigned count is written, including 0 or a negative number; only null is omitted.
        /// </summary>
        public int? RotationLockCount = null;

        //ImplantLibrarySignature
        public string ImplantLibrarySignature = null;
        /// <summary>
        /// Three-state flags. Null is omitted, while false is written explicitly, so a reader can
        /// tell "not recorded" from "recorded as false".
        /// </summary>
        public bool? ImplantLibrarySignatureWasCorrect = null;
        public bool? UsedImplantLibraryWasLocallyAvailable = null;

        /// <summary>
        /// Only null is omitted; an empty checksum string is still written.
        /// </summary>
        public string ImplantOriginalSTLChecksum = null;

        //ImplantGeometry:
        public Matrix4? MatrixImplantGeometryInScanCoordinates = null;
        public Matrix4? MatrixImplantGeometryInDicomCoordinates = null;

        //StockAbutmentInfo:
        public string StockAbutmentLibraryEntryDescriptor = null;
        public string StockAbutmentLibrarySignature = null;
        public bool? StockAbutmentLibrarySignatureWasCorrect = null;
        public bool? UsedStockAbutmentLibraryWasLocallyAvailable = null;
        public string StockAbutmentOriginalSTLChecksum = null;
        //StockAbutmentGeometry:
        public Matrix4? MatrixStockAbutmentGeometryInScanCoordinates = null;
        public Matrix4? MatrixStockAbutmentGeometryInDicomCoordinates = null;

        //AbutmentInterfaceInfo:
        public string AbutmentInterfaceLibraryEntryDescriptor = null;
        public string AbutmentInterfaceLibrarySignature = null;
        public bool? AbutmentInterfaceLibrarySignatureWasCorrect = null;
        public bool? UsedAbutmentInterfaceLibraryWasLocallyAvailable = null;
        public string AbutmentInterfaceOriginalSTLChecksum = null;
        //AbutmentInterfaceGeometry:
        public Matrix4? MatrixAbutmentInterfaceGeometryInScanCoordinates = null;
        public Matrix4? MatrixAbutmentInterfaceGeometryInDicomCoordinates = null;

        //SleeveInfo:
        public SleeveAndKitInfo SleeveAndKitInformation = null;

        /// <summary>
        /// XmlSerializer looks for a public bool member named after a field plus "Specified" and
        /// writes that field only when it returns true. XmlIgnore keeps the flag itself out of the
        /// document. Each flag below is a read-only expression over its field, so it follows any
        /// change to the field without upkeep.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantLibraryEntryDescriptorSpecified => ImplantLibraryEntryDescriptor != null;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantIDSpecified => ImplantID != null;

        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantCompatibilityIDSpecified => !String.IsNullOrEmpty(ImplantCompatibilityID);

        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantConnectionIDsSpecified => ImplantConnectionIDs?.Count > 0;

        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantOfficialLengthSpecified => ImplantOfficialLength.HasValue;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantOfficialDiameterSpecified => ImplantOfficialDiameter.HasValue;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantOfficialBodyDiameterSpecified => ImplantOfficialBodyDiameter.HasValue;

        [System.Xml.Serialization.XmlIgnore]
        public bool BoneHeightOffsetSpecified => BoneHeightOffset.HasValue;
        [System.Xml.Serialization.XmlIgnore]
        public bool BoneLevelToCatalogOffsetSpecified => BoneLevelToCatalogOffset.HasValue;

        /// <summary>
        /// These three offsets are dropped for NaN as well as for null. For example,
        /// ReferenceHeightOffset = double.NaN gives HasValue true but IsNaN true, so the flag is
        /// false. NaN and null therefore both read back as null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool ReferenceHeightOffsetSpecified => ReferenceHeightOffset.HasValue && !Double.IsNaN(ReferenceHeightOffset.Value);

        [System.Xml.Serialization.XmlIgnore]
        public bool ReferenceRotationOffsetSpecified => ReferenceRotationOffset.HasValue && !Double.IsNaN(ReferenceRotationOffset.Value);

        [System.Xml.Serialization.XmlIgnore]
        public bool RotationMarkerToReferenceOffsetSpecified => RotationMarkerToReferenceOffset.HasValue && !Double.IsNaN(RotationMarkerToReferenceOffset.Value);

        [System.Xml.Serialization.XmlIgnore]
        public bool RotationLockCountSpecified => RotationLockCount.HasValue;

        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantLibrarySignatureSpecified => ImplantLibrarySignature != null;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantLibrarySignatureWasCorrectSpecified => ImplantLibrarySignatureWasCorrect.HasValue;
        [System.Xml.Serialization.XmlIgnore]
        public bool UsedImplantLibraryWasLocallyAvailableSpecified => UsedImplantLibraryWasLocallyAvailable.HasValue;

        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantOriginalSTLChecksumSpecified => ImplantOriginalSTLChecksum != null;

        /// <summary>
        /// The Vec3 fields start at Vec3.NaN and are written only once isNaN_Or_Infinity returns
        /// false for them. There is no null test, because Vec3 values are never null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantAxisOcclusalInScanCoordinatesSpecified => !ImplantAxisOcclusalInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantAxisOcclusalInDicomCoordinatesSpecified => !ImplantAxisOcclusalInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantAxisImplantOrientationInScanCoordinatesSpecified => !ImplantAxisImplantOrientationInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantAxisImplantOrientationInDicomCoordinatesSpecified => !ImplantAxisImplantOrientationInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantReferencePointInDicomCoordinatesSpecified => !ImplantReferencePointInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantReferencePointInScanCoordinatesSpecified => !ImplantReferencePointInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantClickPointInDicomCoordinatesSpecified => !ImplantClickPointInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantClickPointInScanCoordinatesSpecified => !ImplantClickPointInScanCoordinates.isNaN_Or_Infinity;

        /// <summary>
        /// The six implant Secondary vectors tested here are themselves marked XmlIgnore. The
        /// serializer therefore skips them whatever these flags return.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantSecondaryAxisOcclusalInScanCoordinatesSpecified => !ImplantSecondaryAxisOcclusalInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantSecondaryAxisOcclusalInDicomCoordinatesSpecified => !ImplantSecondaryAxisOcclusalInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantSecondaryAxisImplantOrientationInScanCoordinatesSpecified => !ImplantSecondaryAxisImplantOrientationInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantSecondaryAxisImplantOrientationInDicomCoordinatesSpecified => !ImplantSecondaryAxisImplantOrientationInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantSecondaryReferencePointInDicomCoordinatesSpecified => !ImplantSecondaryReferencePointInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantSecondaryReferencePointInScanCoordinatesSpecified => !ImplantSecondaryReferencePointInScanCoordinates.isNaN_Or_Infinity;

        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantRotationMarkerDirectionInScanCoordinatesSpecified => !ImplantRotationMarkerDirectionInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool ImplantRotationMarkerDirectionInDicomCoordinatesSpecified => !ImplantRotationMarkerDirectionInDicomCoordinates.isNaN_Or_Infinity;

        /// <summary>
        /// Angles are tested only with Double.IsNaN. An infinite angle is still written, unlike the
        /// vectors above, whose test also rejects infinity.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool AngleImplantAxisOcclusalInScanCoordinatesToAxisXSpecified => !Double.IsNaN(AngleImplantAxisOcclusalInScanCoordinatesToAxisX);
        [System.Xml.Serialization.XmlIgnore]
        public bool AngleImplantAxisOcclusalInScanCoordinatesToAxisYSpecified => !Double.IsNaN(AngleImplantAxisOcclusalInScanCoordinatesToAxisY);
        [System.Xml.Serialization.XmlIgnore]
        public bool AngleImplantAxisOcclusalInScanCoordinatesToAxisZSpecified => !Double.IsNaN(AngleImplantAxisOcclusalInScanCoordinatesToAxisZ);
        [System.Xml.Serialization.XmlIgnore]
        public bool AngleImplantAxisOcclusalInDicomCoordinatesToAxisXSpecified => !Double.IsNaN(AngleImplantAxisOcclusalInDicomCoordinatesToAxisX);
        [System.Xml.Serialization.XmlIgnore]
        public bool AngleImplantAxisOcclusalInDicomCoordinatesToAxisYSpecified => !Double.IsNaN(AngleImplantAxisOcclusalInDicomCoordinatesToAxisY);
        [System.Xml.Serialization.XmlIgnore]
        public bool AngleImplantAxisOcclusalInDicomCoordinatesToAxisZSpecified => !Double.IsNaN(AngleImplantAxisOcclusalInDicomCoordinatesToAxisZ);

        /// <summary>
        /// A matrix is written only when present, free of NaN and infinity, and not isZero. An
        /// all-zero matrix is therefore treated like a missing one and reads back as null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool MatrixImplantGeometryInScanCoordinatesSpecified => MatrixImplantGeometryInScanCoordinates != null && !MatrixImplantGeometryInScanCoordinates.Value.isNaN_Or_Infinity && !MatrixImplantGeometryInScanCoordinates.Value.isZero;
        [System.Xml.Serialization.XmlIgnore]
        public bool MatrixImplantGeometryInDicomCoordinatesSpecified => MatrixImplantGeometryInDicomCoordinates != null && !MatrixImplantGeometryInDicomCoordinates.Value.isNaN_Or_Infinity && !MatrixImplantGeometryInDicomCoordinates.Value.isZero;

        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentLibraryEntryDescriptorSpecified => StockAbutmentLibraryEntryDescriptor != null;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentLibrarySignatureSpecified => StockAbutmentLibrarySignature != null;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentLibrarySignatureWasCorrectSpecified => StockAbutmentLibrarySignatureWasCorrect.HasValue;
        [System.Xml.Serialization.XmlIgnore]
        public bool UsedStockAbutmentLibraryWasLocallyAvailableSpecified => UsedStockAbutmentLibraryWasLocallyAvailable.HasValue;

        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentOriginalSTLChecksumSpecified => StockAbutmentOriginalSTLChecksum != null;

        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentAxisOcclusalInScanCoordinatesSpecified => !StockAbutmentAxisOcclusalInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentAxisOcclusalInDicomCoordinatesSpecified => !StockAbutmentAxisOcclusalInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentAxisImplantOrientationInScanCoordinatesSpecified => !StockAbutmentAxisImplantOrientationInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentAxisImplantOrientationInDicomCoordinatesSpecified => !StockAbutmentAxisImplantOrientationInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentReferencePointInDicomCoordinatesSpecified => !StockAbutmentReferencePointInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentReferencePointInScanCoordinatesSpecified => !StockAbutmentReferencePointInScanCoordinates.isNaN_Or_Infinity;

        /// <summary>
        /// Unlike the implant's secondary vectors, the stock abutment secondary vectors carry no
        /// XmlIgnore. These flags do decide whether they are written.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentSecondaryAxisOcclusalInScanCoordinatesSpecified => !StockAbutmentSecondaryAxisOcclusalInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentSecondaryAxisOcclusalInDicomCoordinatesSpecified => !StockAbutmentSecondaryAxisOcclusalInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentSecondaryAxisImplantOrientationInScanCoordinatesSpecified => !StockAbutmentSecondaryAxisImplantOrientationInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentSecondaryAxisImplantOrientationInDicomCoordinatesSpecified => !StockAbutmentSecondaryAxisImplantOrientationInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentSecondaryReferencePointInDicomCoordinatesSpecified => !StockAbutmentSecondaryReferencePointInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool StockAbutmentSecondaryReferencePointInScanCoordinatesSpecified => !StockAbutmentSecondaryReferencePointInScanCoordinates.isNaN_Or_Infinity;

        /// <summary>
        /// Same three-part test as the implant matrices: non-null, finite, and not all zero.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool MatrixStockAbutmentGeometryInScanCoordinatesSpecified => MatrixStockAbutmentGeometryInScanCoordinates != null && !MatrixStockAbutmentGeometryInScanCoordinates.Value.isNaN_Or_Infinity && !MatrixStockAbutmentGeometryInScanCoordinates.Value.isZero;
        [System.Xml.Serialization.XmlIgnore]
        public bool MatrixStockAbutmentGeometryInDicomCoordinatesSpecified => MatrixStockAbutmentGeometryInDicomCoordinates != null && !MatrixStockAbutmentGeometryInDicomCoordinates.Value.isNaN_Or_Infinity && !MatrixStockAbutmentGeometryInDicomCoordinates.Value.isZero;

        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceLibraryEntryDescriptorSpecified => AbutmentInterfaceLibraryEntryDescriptor != null;
        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceLibrarySignatureSpecified => AbutmentInterfaceLibrarySignature != null;
        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceLibrarySignatureWasCorrectSpecified => AbutmentInterfaceLibrarySignatureWasCorrect.HasValue;
        [System.Xml.Serialization.XmlIgnore]
        public bool UsedAbutmentInterfaceLibraryWasLocallyAvailableSpecified => UsedAbutmentInterfaceLibraryWasLocallyAvailable.HasValue;

        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceOriginalSTLChecksumSpecified => AbutmentInterfaceOriginalSTLChecksum != null;

        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceAxisOcclusalInScanCoordinatesSpecified => !AbutmentInterfaceAxisOcclusalInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceAxisOcclusalInDicomCoordinatesSpecified => !AbutmentInterfaceAxisOcclusalInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceAxisImplantOrientationInScanCoordinatesSpecified => !AbutmentInterfaceAxisImplantOrientationInScanCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceAxisImplantOrientationInDicomCoordinatesSpecified => !AbutmentInterfaceAxisImplantOrientationInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceReferencePointInDicomCoordinatesSpecified => !AbutmentInterfaceReferencePointInDicomCoordinates.isNaN_Or_Infinity;
        [System.Xml.Serialization.XmlIgnore]
        public bool AbutmentInterfaceReferencePointInScanCoordinatesSpecified => !AbutmentInterfaceReferencePointInScanCoordinates.isNaN_Or_Infinity;

        /// <summary>
        /// Same matrix rule again. Changing one of these matrix checks without the others would
        /// make the three groups serialize differently.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool MatrixAbutmentInterfaceGeometryInScanCoordinatesSpecified => MatrixAbutmentInterfaceGeometryInScanCoordinates != null && !MatrixAbutmentInterfaceGeometryInScanCoordinates.Value.isNaN_Or_Infinity && !MatrixAbutmentInterfaceGeometryInScanCoordinates.Value.isZero;
        [System.Xml.Serialization.XmlIgnore]
        public bool MatrixAbutmentInterfaceGeometryInDicomCoordinatesSpecified => MatrixAbutmentInterfaceGeometryInDicomCoordinates != null && !MatrixAbutmentInterfaceGeometryInDicomCoordinates.Value.isNaN_Or_Infinity && !MatrixAbutmentInterfaceGeometryInDicomCoordinates.Value.isZero;

        /// <summary>
        /// Null is omitted. There is no finer test of the nested object's contents.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool SleeveAndKitInformationSpecified => SleeveAndKitInformation != null;

        //ToothPosition:
        public int ToothNumberFDI = -1;

        /// <summary>
        /// Starting at Vec3.NaN rather than a zero vector lets the Specified flags above leave a
        /// vector out until coordinates are assigned. Scan and DICOM variants are separate fields,
        /// and nothing in this class converts one into the other.
        /// </summary>
        public Vec3 ImplantAxisOcclusalInScanCoordinates = Vec3.NaN;
        public Vec3 ImplantAxisOcclusalInDicomCoordinates = Vec3.NaN;

        public Vec3 ImplantAxisImplantOrientationInScanCoordinates = Vec3.NaN;
        public Vec3 ImplantAxisImplantOrientationInDicomCoordinates = Vec3.NaN;
        public Vec3 ImplantReferencePointInDicomCoordinates = Vec3.NaN;
        public Vec3 ImplantReferencePointInScanCoordinates = Vec3.NaN;
        public Vec3 ImplantClickPointInDicomCoordinates = Vec3.NaN;
        public Vec3 ImplantClickPointInScanCoordinates = Vec3.NaN;
        /// <summary>
        /// XmlIgnore keeps these six secondary vectors out of the XML entirely. After an XML round
        /// trip they are back at Vec3.NaN. Binary serialization through [Serializable] still
        /// carries them, since it works on fields and does not read XmlIgnore.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Vec3 ImplantSecondaryAxisOcclusalInScanCoordinates = Vec3.NaN;
        [System.Xml.Serialization.XmlIgnore]
        public Vec3 ImplantSecondaryAxisOcclusalInDicomCoordinates = Vec3.NaN;
        [System.Xml.Serialization.XmlIgnore]
        public Vec3 ImplantSecondaryAxisImplantOrientationInScanCoordinates = Vec3.NaN;
        [System.Xml.Serialization.XmlIgnore]
        public Vec3 ImplantSecondaryAxisImplantOrientationInDicomCoordinates = Vec3.NaN;
        [System.Xml.Serialization.XmlIgnore]
        public Vec3 ImplantSecondaryReferencePointInDicomCoordinates = Vec3.NaN;
        [System.Xml.Serialization.XmlIgnore]
        public Vec3 ImplantSecondaryReferencePointInScanCoordinates = Vec3.NaN;
        /// <summary>
        /// Written like the other implant vectors, with no XmlIgnore, once isNaN_Or_Infinity
        /// returns false.
        /// </summary>
        public Vec3 ImplantRotationMarkerDirectionInScanCoordinates = Vec3.NaN;
        public Vec3 ImplantRotationMarkerDirectionInDicomCoordinates = Vec3.NaN;

        /// <summary>
        /// These angles stay NaN until assigned. Nothing in this class derives them from the
        /// occlusal axis vectors, so a caller that changes an axis must update the matching angles
        /// itself.
        /// </summary>
        public double AngleImplantAxisOcclusalInScanCoordinatesToAxisX = Double.NaN;
        public double AngleImplantAxisOcclusalInScanCoordinatesToAxisY = Double.NaN;
        public double AngleImplantAxisOcclusalInScanCoordinatesToAxisZ = Double.NaN;
        public double AngleImplantAxisOcclusalInDicomCoordinatesToAxisX = Double.NaN;
        public double AngleImplantAxisOcclusalInDicomCoordinatesToAxisY = Double.NaN;
        public double AngleImplantAxisOcclusalInDicomCoordinatesToAxisZ = Double.NaN;

        //StockAbutmentPosition:
        public Vec3 StockAbutmentAxisOcclusalInScanCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentAxisOcclusalInDicomCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentAxisImplantOrientationInScanCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentAxisImplantOrientationInDicomCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentReferencePointInDicomCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentReferencePointInScanCoordinates = Vec3.NaN;
        /// <summary>
        /// These secondary stock abutment vectors have no XmlIgnore, so unlike the implant's
        /// secondary set they survive an XML round trip when finite.
        /// </summary>
        public Vec3 StockAbutmentSecondaryAxisOcclusalInScanCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentSecondaryAxisOcclusalInDicomCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentSecondaryAxisImplantOrientationInScanCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentSecondaryAxisImplantOrientationInDicomCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentSecondaryReferencePointInDicomCoordinates = Vec3.NaN;
        public Vec3 StockAbutmentSecondaryReferencePointInScanCoordinates = Vec3.NaN;

        //AbutmentInterfacePosition:
        public Vec3 AbutmentInterfaceAxisOcclusalInScanCoordinates = Vec3.NaN;
        public Vec3 AbutmentInterfaceAxisOcclusalInDicomCoordinates = Vec3.NaN;
        public Vec3 AbutmentInterfaceAxisImplantOrientationInScanCoordinates = Vec3.NaN;
        public Vec3 AbutmentInterfaceAxisImplantOrientationInDicomCoordinates = Vec3.NaN;
        public Vec3 AbutmentInterfaceReferencePointInDicomCoordinates = Vec3.NaN;
        public Vec3 AbutmentInterfaceReferencePointInScanCoordinates = Vec3.NaN;
    }

    /// <summary>
    /// Four optional float references. Each is written only when non-null; zero and negative values
    /// count as present.
    /// </summary>
    [Serializable]
    [welnodor.GenerateXmlSerializerInclude]
    public class ImplantPlanningDensityReferences
    {
        public float? TissueReferenceValue = null;
        public float? BoneReferenceValue = null;
        public float? ToothReferenceValue = null;

        public float? ThresholdReferenceValue = null;

        [System.Xml.Serialization.XmlIgnore]
        public bool TissueReferenceValueSpecified => TissueReferenceValue != null;
        [System.Xml.Serialization.XmlIgnore]
        public bool BoneReferenceValueSpecified => BoneReferenceValue != null;
        [System.Xml.Serialization.XmlIgnore]
        public bool ToothReferenceValueSpecified => ToothReferenceValue != null;
        [System.Xml.Serialization.XmlIgnore]
        public bool ThresholdReferenceValueSpecified => ThresholdReferenceValue != null;
        /// <summary>
        /// Builds a new four-item list on every call and returns true if any entry is non-null. For
        /// example, only BoneReferenceValue = 300 gives true, and all null gives false. Being
        /// get-only, it is not written by XmlSerializer even without XmlIgnore, and no member named
        /// AnyReferences exists for it to steer.
        /// </summary>
        public bool AnyReferencesSpecified => new List<float?>() { TissueReferenceValue, BoneReferenceValue, ToothReferenceValue, ThresholdReferenceValue }.Any(r => r != null);
    }

    /// <summary>
    /// There are no Specified flags here. Null strings are left out by XmlSerializer's default
    /// handling, while the Matrix4 and both bools are always written, false included.
    /// </summary>
    [Serializable]
    [welnodor.GenerateXmlSerializerInclude]
    public class DicomRegistrationObjectInformation
    {
        /// <summary>
        /// Matrix4 is a struct here, not nullable, so an instance that never sets it still
        /// serializes its default value.
        /// </summary>
        public Matrix4 TransformationAppliedToOriginalMesh;
        public string FileName;
        /// <summary>
        /// Stored as a single string, unlike ImplantInfo's integer tooth number. No parsing or
        /// format check happens in this class.
        /// </summary>
        public string ToothNumbersFDI;
        public string SHA256FileHash;
        public string RegistrationObjectChecksum;
        /// <summary>
        /// Plain bools with no tri-state. An unset flag and an explicit false look the same in the
        /// file.
        /// </summary>
        public bool MeshWasEditedAfterLoading;
        public bool MeshWasTransformedAfterSceneOrientationFix;
    }

    /// <summary>
    /// Two point lists filled by callers. Nothing in the class keeps them the same length or pairs
    /// their entries.
    /// </summary>
    [Serializable]
    [welnodor.GenerateXmlSerializerInclude]
    public class ThreePointAlignmentRegistration
    {
        public List<Vec3> PointsOnDicomObject;
        public List<Vec3> PointsOnRegistrationObject;
        /// <summary>
        /// The initializer sets NaN, but constructors run after field initializers, so the
        /// constructor's 0.0 wins. Every new instance, including ones XmlSerializer creates while
        /// reading, starts at 0.0, and a file without IsoThreshold reads back as 0.0, not NaN.
        /// </summary>
        public double IsoThreshold = Double.NaN;

        public ThreePointAlignmentRegistration()
        {
            // The lists are created up front so callers can Add without null checks. Both start
            // empty.
            PointsOnDicomObject = new List<Vec3>();
            PointsOnRegistrationObject = new List<Vec3>();
            IsoThreshold = 0.0;
        }
    }
}
