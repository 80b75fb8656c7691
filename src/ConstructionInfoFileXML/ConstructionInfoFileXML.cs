/*
 * Describes, as classes ready for XmlSerializer, the construction data kept with a designed part:
 * file names and hashes, material, tooth numbers, merged and surrounding attachments, drill holes,
 * bar slices, implant import data and bite template geometry. ConstructionFile is the root and
 * holds the other types as fields or lists. Most optional members use the serializer's pattern,
 * where a bool property named after the member plus Specified decides whether that member is
 * written. The fields start at sentinels such as NaN vectors, zero matrices, null or empty lists,
 * so an unset value reports false and is left out. When a file lacks an element, the field keeps
 * its sentinel on read, so the check stays false after a round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalConfig;
using DentalServices;
using DentalData;
#nullable disable



namespace ConstructionInfoFileXML
{
	/// <summary>
	/// Profile data for a merged attachment; NaN in the numbers and empty lists mark values that
	/// are left out of the XML.
	/// </summary>
	[Serializable]
	public class MergedAttachmentProfileDescriptor
	{
		/// <summary>
		/// Extrusion and Length use NaN as not set, so a real zero is still written and only NaN is
		/// dropped.
		/// </summary>
		[XmlIgnore]
		public bool ExtrusionSpecified => !double.IsNaN(Extrusion);
		[XmlIgnore]
		public bool LengthSpecified => !double.IsNaN(Length);
		/// <summary>
		/// Parameters starts as an empty list, so the element is written only once a parameter has
		/// been added; a null list is treated the same way.
		/// </summary>
		[XmlIgnore]
		public bool ParametersSpecified => Parameters != null && Parameters.Count > 0;

		[XmlIgnore]
		public bool AlongCurveSpecified => AlongCurve != null && AlongCurve.Count > 0;
		/// <summary>
		/// The three along-curve flags follow the curve: they are written only when AlongCurve
		/// holds points, so with an empty curve a true flag is dropped and reads back as false.
		/// </summary>
		[XmlIgnore]
		public bool AlongCurveCircularSpecified => AlongCurveSpecified;
		[XmlIgnore]
		public bool AlongCurveUpsideDownSpecified => AlongCurveSpecified;
		[XmlIgnore]
		public bool AlongCurveMakePlanarSpecified => AlongCurveSpecified;
		/// <summary>
		/// Needs both curve points and a non-NaN height; a height without a curve is not written.
		/// </summary>
		[XmlIgnore]
		public bool AlongCurveHeightAboveSpecified => AlongCurveSpecified && !double.IsNaN(AlongCurveHeightAbove);

		public double Extrusion = double.NaN;
		public double Length = double.NaN;
		[XmlArray("Parameters")]
		[XmlArrayItem("Param")]
		public List<MergedAttachmentProfileParameter> Parameters = new List<MergedAttachmentProfileParameter>();

		public bool Rotational;
		public string ExternalTypeDescriptor;
		public string Type;
		public string ClassType;
		public string Name;
		public string StandardType;
		public string PluginName;

		public List<Vec3> AlongCurve = new List<Vec3>();
		public bool AlongCurveCircular;
		public bool AlongCurveUpsideDown;
		public bool AlongCurveMakePlanar;
		public double AlongCurveHeightAbove = double.NaN;
	}


	[Serializable]
    public class TextAttachmentDescriptor
    {
		public string Text;
		public List<OBox3CenterAndAxisRepresentation> CharacterBoundingBoxes;
	}

    /// <summary>
    /// Placement of one attachment merged into the part: axes, center, origin, a transform, the
    /// source file and its hash, and optional profile and text descriptors. Vectors start as NaN
    /// and the matrix as Matrix4.Zero, which the checks below read as unset.
    /// </summary>
    [Serializable]
    public class MergedAttachment
	{
		[XmlIgnore]
		public bool NumberSpecified => Number.HasValue;
        /// <summary>
        /// Axis vectors are written only when finite and non-zero, so a zero axis counts as
        /// missing.
        /// </summary>
        [XmlIgnore]
        public bool AxisXSpecified => !AxisX.isNaN_Or_Infinity && !AxisX.isZeroVector;
		[XmlIgnore]
		public bool AxisYSpecified => !AxisY.isNaN_Or_Infinity && !AxisY.isZeroVector;
		[XmlIgnore]
		public bool AxisZSpecified => !AxisZ.isNaN_Or_Infinity && !AxisZ.isZeroVector;
		/// <summary>
		/// Center and Zero only need to be finite; a zero vector is a valid point here and is still
		/// written.
		/// </summary>
		[XmlIgnore]
		public bool CenterSpecified => !Center.isNaN_Or_Infinity;
		[XmlIgnore]
		public bool ZeroSpecified => !Zero.isNaN_Or_Infinity;
		/// <summary>
		/// Written only when it holds a finite value that differs from Center at single precision,
		/// so a copy of Center stays out of the file.
		/// </summary>
		[XmlIgnore]
		public bool CenterForAxisSizeSpecified => !_CenterForAxisSize.isNaN_Or_Infinity && !_CenterForAxisSize.isAlmostEqual_SinglePrecision(Center);
		/// <summary>
		/// Falls back to Center when the backing field is unset or equal to it. Example: set it to
		/// the same point as Center and nothing is written; after reading, the backing field is
		/// still NaN and the getter returns Center again.
		/// </summary>
		public Vec3 CenterForAxisSize
		{
			get => CenterForAxisSizeSpecified ? _CenterForAxisSize : Center;
			set => _CenterForAxisSize = value;
		}
		[XmlIgnore]
		public bool AxisSizeSpecified => !AxisSize.isNaN_Or_Infinity && !AxisSize.isZeroVector;
		/// <summary>
		/// The Matrix4.Zero default is the unset marker, so the matrix is written only after a
		/// finite, non-zero value has been stored.
		/// </summary>
		[XmlIgnore]
		public bool MatrixSpecified => !Matrix.isNaN_Or_Infinity && !Matrix.isZero;
		[XmlIgnore]
		public bool ProfileDescriptorSpecified => ProfileDescriptor != null;
		[XmlIgnore]
		public bool AllowedToChangeAnythingSpecified => AllowedToChangeAnything.HasValue;
        [XmlIgnore]
        public bool SignatureSpecified => Signature != null;

        [XmlIgnore]
        public bool AllowScalingSpecified => AllowScaling.HasValue;

        [XmlIgnore]
        public bool TextDescriptorSpecified => TextDescriptor != null;

		public Vec3 AxisX = Vec3.NaN;
		public Vec3 AxisY = Vec3.NaN;
		public Vec3 AxisZ = Vec3.NaN;
		public Vec3 Center = Vec3.NaN;
		public Vec3 Zero = Vec3.NaN;
		public string Filename = "";

        /// <summary>
        /// Private backing store, so callers read it only through the Center fallback.
        /// </summary>
        private Vec3 _CenterForAxisSize = Vec3.NaN;
		public Vec3 AxisSize = Vec3.NaN;
		public string FileHashSHA = "";
		public Matrix4 Matrix = Matrix4.Zero;
		
		/// <summary>
		/// Nullable so that an unassigned number is omitted rather than written as zero.
		/// </summary>
		public int? Number;
		public bool Subtract;
		public MergedAttachmentProfileDescriptor ProfileDescriptor;

		/// <summary>
		/// True: Default behaviors are allowed.<br />
		/// False: The attachment will not be deleted without warning, if no job is active.<br />
		/// </summary>
		public bool? AllowedToChangeAnything;

        /// <summary>
        /// Contains an optional string which is a signature for the attachment. In the case of the split attachments,
        /// this string contains the information what kind of split attachment it is (left, right, anterior, posterior, ...)
        /// </summary>
        public string Signature;

        /// <summary>
        /// 0: Allow scaling with reference tooth.<br />
        /// 1: Allow scaling with reference tooth with a smaller scaling mount.<br />
        /// 2: Disallowed.<br />
		/// 3: Allowed only to lower scaling level.<br />
        /// </summary>
        public int? AllowScaling;

		/// <summary>
		/// Holds extra information about text attachments to support splitting and glue card slot rules (e.g. door hinge attachments)
		/// </summary>
		public TextAttachmentDescriptor TextDescriptor;
    }

    /// <summary>
    /// Attachment on a neighbouring part, with that part's type, display type, name and teeth; the
    /// placement data reuses MergedAttachment.
    /// </summary>
    [Serializable]
    public class SurroundingAttachment
	{
		public string PartType;
		public string PartTypeForDisplay;
		public string PartName;
		public MergedAttachment AttachmentInfo;
		public List<int> ToothNumbers;
	}


	/// <summary>
	/// One drill hole: axis, three centers, radius, optional tooth number and hole type, and
	/// optional bottom and top outline curves.
	/// </summary>
	[Serializable]
	public class DrillHole
	{
		/// <summary>
		/// Outline curves are left out when null or empty.
		/// </summary>
		[XmlIgnore]
		public bool CurveBottomSpecified => CurveBottom != null && CurveBottom.Count > 0;
		[XmlIgnore]
		public bool CurveTopSpecified => CurveTop != null && CurveTop.Count > 0;
		/// <summary>
		/// Unlike most vectors here, Axis defaults to zero and has no Specified switch, so the zero
		/// value is written when it is never assigned.
		/// </summary>
		public Vec3 Axis = Vec3.Zero;
		public Vec3 Center = Vec3.NaN;
		public Vec3 CenterOfBottom = Vec3.NaN;
		public Vec3 CenterOfTop = Vec3.NaN;
		public double Radius = double.NaN;

		public int? ToothNumber;
		public string HoleType;
		public List<Vec3> CurveBottom;
		public List<Vec3> CurveTop;
	}

	/// <summary>
	/// One bar slice: two name-to-value lists, an origin and two external strings; each list entry
	/// becomes its own AdvancedData or SliceInfo element.
	/// </summary>
	[Serializable]
	public class BarSliceInformation
    {
		[XmlArrayItem("AdvancedData")]
		public List<KeyValuePairXML<string, double>> AdvancedDataset;
		[XmlArrayItem("SliceInfo")]
		public List<KeyValuePairXML<string, double>> SliceInfos;
		public Vec3 Origin = Vec3.NaN;
		public string ExternalInfo;
		public string ExternalType;
	}

	/// <summary>
	/// Bar design flags together with the list of slices, each written as a BarSlice element.
	/// </summary>
	[Serializable]
	public class BarInformation
	{
		public bool? ForceInsertionPlaneToOcclusalPlane;
		public bool? IgnoreGingiva;
		[XmlArrayItem("BarSlice")]
		public List<BarSliceInformation> BarSlices;
	}

	/// <summary>
	/// Implant data imported from a library for CAM; the nullable matrix and angle are dropped when
	/// null or invalid, and the direction must be finite and non-zero.
	/// </summary>
	[Serializable]
	public class ImplantLibraryCAMImportInformation
	{
		public Vec3 ImplantDirection = Vec3.NaN;
		public string ImplantSystem;
		public string System;
		public string Name;
		public string ID;
		public string IDExternal;
		public Matrix4? ImplantMatrix;
		public double? BaseRotationAngle;

		[XmlIgnore]
		public bool ImplantMatrixSpecified
		{
			// Omitted when null, when not finite, or when all zero; only a present, finite,
			// non-zero matrix is written.
			get
			{
				if (ImplantMatrix == null) return false;
				if (ImplantMatrix.Value.isNaN_Or_Infinity || ImplantMatrix.Value.isZero) return false;
				return true;
			}
		}
		/// <summary>
		/// A present angle of NaN is dropped like a null one, while zero is still written.
		/// </summary>
		[XmlIgnore]
		public bool BaseRotationAngleSpecified => BaseRotationAngle != null && !double.IsNaN(BaseRotationAngle.Value);
		[XmlIgnore]
		public bool ImplantDirectionSpecified => !ImplantDirection.isNaN_Or_Infinity && !ImplantDirection.isZeroVector;
	}

	/// <summary>
	/// Bite template data: the bottom insertion direction, bottom margin polylines written as
	/// BottomMargin elements, and optional gothic arch tracer data. Its switches lack XmlIgnore but
	/// are get-only, so the serializer reads them without writing them.
	/// </summary>
	[Serializable]
	public class ProstheticBiteTemplateInfo
	{
		public Vec3 BottomInsertionDirection;
		[XmlArrayItem("BottomMargin")]
		public List<List<Vec3>> BottomMargins;
		public GothicArchTracerInfo GothicArchTracer;

		public bool BottomInsertionDirectionSpecified => !BottomInsertionDirection.isNaN_Or_Infinity && !BottomInsertionDirection.isZeroVector;
		public bool BottomMarginsSpecified => BottomMargins != null;
		public bool GothicArchTracerSpecified => GothicArchTracer != null;
	}

	/// <summary>
	/// Gothic arch tracer data: name, file, cavity and contour polylines, an insertion direction,
	/// and two transforms, one since initial placement and one since loading from disk.
	/// </summary>
	[Serializable]
	public class GothicArchTracerInfo
	{
		public bool NameSpecified => Name != null;
		public bool FilenameSpecified => Filename != null;
		public bool InsertionDirectionSpecified => !InsertionDirection.isNaN_Or_Infinity && !InsertionDirection.isZeroVector;
		/// <summary>
		/// These matrices have no initializer, so they start as the zero-filled struct default and
		/// the zero check decides whether they are written.
		/// </summary>
		public bool MatrixSinceInitialPlacementSpecified => !MatrixSinceInitialPlacement.isNaN_Or_Infinity && !MatrixSinceInitialPlacement.isZero;
		public bool MatrixSinceLoadFromDiskSpecified => !MatrixSinceLoadFromDisk.isNaN_Or_Infinity && !MatrixSinceLoadFromDisk.isZero;
		public bool CavitiesSpecified => Cavities != null;
		public bool ContoursSpecified => Contours != null;

		public string Name;
		public string Filename;
		[XmlArrayItem("Cavity")]
		public List<List<Vec3>> Cavities;
        [XmlArrayItem("Contour")]
        public List<List<Vec3>> Contours;
        public Vec3 InsertionDirection;
        public Matrix4 MatrixSinceInitialPlacement;
		public Matrix4 MatrixSinceLoadFromDisk;
	}

	/// <summary>
	/// Root record for one construction: file names, material, height, hashes, teeth, part type,
	/// design flags, attachments, transforms, drill data, CAM hints, and prosthetic and bar data.
	/// </summary>
	[Serializable]
	public class ConstructionFile
    {
		/// <summary>
		/// Twelve digits that sort by time: four-digit year, then month, day, 24-hour hour and
		/// minute, each two digits.
		/// </summary>
		public static readonly string DateTimeFormatForSaveTime = "yyyyMMddHHmm";

		[XmlIgnore]
		public bool FilenameAdditionalEnlargedModelSpecified => !String.IsNullOrWhiteSpace(FilenameAdditionalEnlargedModel);
		/// <summary>
		/// A dash counts as no color, the same as a blank string.
		/// </summary>
		[XmlIgnore]
		public bool MaterialColorSpecified => !String.IsNullOrWhiteSpace(MaterialColor) && MaterialColor != "-";
		[XmlIgnore]
		public bool FileHashSHA256Specified => !String.IsNullOrWhiteSpace(FileHashSHA256);
		[XmlIgnore]
		public bool FileHashMismatchLastSaveFileForProductionSpecified => !string.IsNullOrWhiteSpace(FileHashMismatchLastSaveFileForProduction); //No MD5 hash in this case!
		[XmlIgnore]
		public bool FileHashMismatchLastSaveFileForProductionSHA256Specified => !string.IsNullOrWhiteSpace(FileHashMismatchLastSaveFileForProductionSHA256);
		[XmlIgnore]
		public bool IsThimbleSuprastructureDesignSpecified => IsThimbleSuprastructureDesign.HasValue;
		[XmlIgnore]
		public bool IsThimbleSubstructureDesignSpecified => IsThimbleSubstructureDesign.HasValue;
		/// <summary>
		/// ThimbleToothNumbers starts empty, so it is written only after teeth are added.
		/// </summary>
		[XmlIgnore]
		public bool ThimbleToothNumbersSpecified => ThimbleToothNumbers != null && ThimbleToothNumbers.Count > 0;
		[XmlIgnore]
		public bool IsMergedWithWaxupBottomSpecified => IsMergedWithWaxupBottom.HasValue;
		[XmlIgnore]
		public bool IsOnBarDesignSpecified => IsOnBarDesign.HasValue;
		[XmlIgnore]
		public bool IsBarDesignedWithSplitDentureFeatureSpecified => IsBarDesignedWithSplitDentureFeature.HasValue;
		/// <summary>
		/// Left out when null or empty, so a construction without merged attachments has no
		/// MergedAttachments element.
		/// </summary>
		[XmlArray("MergedAttachments")]
		[XmlArrayItem("Attachment")]
		[XmlIgnore]
		public bool MergedAttachmentsSpecified => MergedAttachments != null && MergedAttachments.Count > 0;
		[XmlArray("SurroundingAttachments")]
		[XmlArrayItem("SurroundingAttachment")]
		[XmlIgnore]
		public bool SurroundingAttachmentsSpecified => SurroundingAttachments != null && SurroundingAttachments.Count > 0;
		/// <summary>
		/// Zero, non-finite and identity matrices are all dropped; a reader of such a file then
		/// sees Matrix4.Zero rather than identity, so both must be treated as no rotation.
		/// </summary>
		[XmlIgnore]
		public bool ZRotationMatrixSpecified => !ZRotationMatrix.isZero && !ZRotationMatrix.isNaN_Or_Infinity && ZRotationMatrix != Matrix4.Identity;
		[XmlIgnore]
		public bool MatrixToScanDataFilesSpecified => !MatrixToScanDataFiles.isZero && !MatrixToScanDataFiles.isNaN_Or_Infinity && MatrixToScanDataFiles != Matrix4.Identity;
		[XmlIgnore]
		public bool SLMOptimizedSpecified => SLMOptimized.HasValue;
        /// <summary>
        /// Only a true warning is written; null and false are both left out and read back as null.
        /// </summary>
        [XmlIgnore]
        public bool InconsistencyWarningSpecified => InconsistencyWarning.GetValueOrDefault(false);
		[XmlIgnore]
		public bool BridgeSplitAxisSpecified => !BridgeSplitAxis.isNaN_Or_Infinity && !BridgeSplitAxis.isZeroVector;
		[XmlIgnore]
		public bool DrillInfoListSpecified => DrillInfoList != null && DrillInfoList.Count > 0;
		[XmlIgnore]
		public bool DrillHolesSpecified => DrillHoles != null && DrillHoles.Count > 0;
		[XmlIgnore]
		public bool ModelImplantBoundaryCurvesSpecified => ModelImplantBoundaryCurves != null && ModelImplantBoundaryCurves.Count > 0;
		[XmlIgnore]
		public bool HasVirtualGingivaDesignSpecified => HasVirtualGingivaDesign.HasValue;
		/// <summary>
		/// Reports whether a production blank is attached; its name does not match the
		/// member-plus-Specified pattern, so the serializer does not consult it.
		/// </summary>
		[XmlIgnore]
		public bool HasProductionBlank => ProductionBlank != null;
		/// <summary>
		/// Needs both the partial-file record and its file name; a record with a null FileName is
		/// not written.
		/// </summary>
		[XmlIgnore]
		public bool PartialFileInfoSpecified => PartialFileInfo != null && PartialFileInfo.FileName != null;
		[XmlIgnore]
		public bool CAMSTLLowByteFlagToToothNumberSpecified => CAMSTLLowByteFlagToToothNumber != null && CAMSTLLowByteFlagToToothNumber.Count > 0;
		/// <summary>
		/// The nullable CAM and midline directions must be present, finite and non-zero to be
		/// written.
		/// </summary>
		[XmlIgnore]
		public bool EstimatedDirectionForCAMSpecified => EstimatedDirectionForCAM != null && !EstimatedDirectionForCAM.Value.isNaN_Or_Infinity && !EstimatedDirectionForCAM.Value.isZeroVector;
		[XmlIgnore]
		public bool EstimatedDirectionOfDentalMidlineSpecified => EstimatedDirectionOfDentalMidline != null && !EstimatedDirectionOfDentalMidline.Value.isNaN_Or_Infinity && !EstimatedDirectionOfDentalMidline.Value.isZeroVector;
		[XmlIgnore]
		public bool EstimatedAlignmentDirectionForCAMSpecified => EstimatedAlignmentDirectionForCAM != null && !EstimatedAlignmentDirectionForCAM.Value.isNaN_Or_Infinity && !EstimatedAlignmentDirectionForCAM.Value.isZeroVector;
		[XmlIgnore]
		public bool IsScrewRetainedSpecified => IsScrewRetained.HasValue;
		[XmlIgnore]
		public bool AdaptToGingivaHardDirectCutDoneSpecified => AdaptToGingivaHardDirectCutDone.HasValue;
		[XmlIgnore]
		public bool ProstheticBaseIsUnderBridgeSpecified => ProstheticBaseIsUnderBridge.HasValue;
        [XmlIgnore]
        public bool ProstheticBaseIsUnderBridgeAndWasAdaptedSpecified => ProstheticBaseIsUnderBridgeAndWasAdapted.HasValue;
        [XmlIgnore]
        public bool ProstheticBaseIsUnderBridgeAndWasAdaptedToPartsInfoSpecified => !string.IsNullOrWhiteSpace(ProstheticBaseIsUnderBridgeAndWasAdaptedToPartsInfo);
        /// <summary>
        /// Null maps to -1, so null and any negative mode are left out while 0 is written. Example:
        /// null gives -1, then false; 0 gives true.
        /// </summary>
        [XmlIgnore]
        public bool ProstheticBaseAdaptToothPocketModeSpecified => (ProstheticBaseAdaptToothPocketMode ?? -1) >= 0;
        [XmlIgnore]
        public bool IsOnAdaptedProstheticBaseSpecified => IsOnAdaptedProstheticBase.HasValue;
        [XmlIgnore]
        public bool IsBridgeWithCustomBridgeBottomOnAdaptedProstheticBaseSpecified => IsBridgeWithCustomBridgeBottomOnAdaptedProstheticBase.HasValue;
        [XmlIgnore]
        public bool IsAdaptedProstheticBaseUnderAtLeastOneBridgeWithCustomBridgeBottomSpecified => IsAdaptedProstheticBaseUnderAtLeastOneBridgeWithCustomBridgeBottom.HasValue;
        [XmlIgnore]
		public bool AxisInsertionForBridgeSpecified => !AxisInsertionForBridge.isNaN_Or_Infinity && !AxisInsertionForBridge.isZeroVector;
		[XmlIgnore]
		public bool ProstheticProductionBlankAlignmentSpecified => ProstheticProductionBlankAlignment != null;
		[XmlIgnore]
		public bool IsPartTypeProstheticBaseWithTeethSpecified => IsPartTypeProstheticBaseWithTeeth.HasValue;
		[XmlIgnore]
		public bool BarInformationSpecified => BarInformation != null;
		[XmlIgnore]
		public bool ProstheticBiteTemplateSpecified => ProstheticBiteTemplate != null;

		public string Filename = "";
		public string FilenameEncrypted;
		public string FilenameDecrypted;
		public string FilenameAdditionalEnlargedModel;
		public string FilenameAdditionalFullDentureOversizeSurfaceBase;
		public string FilenameAdditionalFullDentureOversizeSurfaceTeeth;
		public string FilenameAdditionalFullDentureSurfaceTeeth;
		public string Material = "";
		public string MaterialName = "";
		public string MaterialPostfix = "";
		public string MaterialFamily;
		public string MaterialColor;
		public double Height;
		/// <summary>
		/// The hash fields start as empty strings; FileHashSHA256 is written only once it is
		/// non-blank, while the SHA1 fields have no switch.
		/// </summary>
		public string FileHashSHA1 = "";
		public string FileHashSHA256 = "";
		public string ReconstructionTypeHashSHA1 = "";
		public string ParameterHashSHA1 = "";
		public List<int> ToothNumbers = new List<int>();
		public string FileHashMismatchLastSaveFileForProduction;
		public string FileHashMismatchLastSaveFileForProductionSHA256;

		public string PartName;
		/// <summary>
		/// Stays Undefined until a part type is assigned.
		/// </summary>
		public string PartType = "Undefined";
		public bool? IsThimbleSuprastructureDesign;
		public bool? IsThimbleSubstructureDesign;
		public List<int> ThimbleToothNumbers = new List<int>();
		public bool? IsMergedWithWaxupBottom;
		public bool? IsOnBarDesign;
		public bool? IsBarDesignedWithSplitDentureFeature;
		/// <summary>
		/// Stamped with local time when the object is created, in the invariant culture so the
		/// digits and calendar do not depend on system settings. Deserializing overwrites it when
		/// the file has a SaveTime element; otherwise the load time remains.
		/// </summary>
		public string SaveTime = DateTime.Now.ToString(DateTimeFormatForSaveTime, CultureInfo.InvariantCulture);
		public string ExportInformation;
		public List<MergedAttachment> MergedAttachments = new List<MergedAttachment>();
		public List<SurroundingAttachment> SurroundingAttachments = new List<SurroundingAttachment>();
		public Matrix4 ZRotationMatrix = Matrix4.Zero;
		public Matrix4 MatrixToScanDataFiles = Matrix4.Zero;
        public bool? SLMOptimized;
        public bool? InconsistencyWarning;
		public Vec3 BridgeSplitAxis = Vec3.NaN;
		public List<DrillInfo> DrillInfoList = new List<DrillInfo>();
		[XmlArray("DrillHoles")]
		[XmlArrayItem("DrillHole")]
		public List<DrillHole> DrillHoles;
		public bool? HasVirtualGingivaDesign;
		public List<ModelBuilderSettings.ModelImplantBoundaries> ModelImplantBoundaryCurves = new List<ModelBuilderSettings.ModelImplantBoundaries>();
		public ProductionBlank ProductionBlank;
		public PartialInfoFileXML.PartialFile PartialFileInfo;
		/// <summary>
		/// Each entry maps a low-byte flag value to a tooth number and is written as an
		/// LBKeyTNValue element inside STLFlagLowByteToTeeth.
		/// </summary>
		[XmlArray("STLFlagLowByteToTeeth")]
		[XmlArrayItem("LBKeyTNValue")]
		public List<KeyValuePairXML<int, int>> CAMSTLLowByteFlagToToothNumber = new List<KeyValuePairXML<int, int>>();
		public Vec3? EstimatedDirectionForCAM;
		public Vec3? EstimatedDirectionOfDentalMidline;
		public Vec3? EstimatedAlignmentDirectionForCAM;
		public bool? IsScrewRetained;
		public bool? AdaptToGingivaHardDirectCutDone;
		public bool? ProstheticBaseIsUnderBridge;
        public bool? ProstheticBaseIsUnderBridgeAndWasAdapted;
        public string ProstheticBaseIsUnderBridgeAndWasAdaptedToPartsInfo;//"72/23/21/64"
        public bool? IsOnAdaptedProstheticBase;
        public bool? IsBridgeWithCustomBridgeBottomOnAdaptedProstheticBase;
        public bool? IsAdaptedProstheticBaseUnderAtLeastOneBridgeWithCustomBridgeBottom;

        /// <summary>
        /// 0 (default): adapt to standard pocket shape, 1: filling teeth bases with surroundings, 2: no tooth base filling
        /// </summary>
        public int? ProstheticBaseAdaptToothPocketMode;

        /// <summary>
        /// NaN default, so the bridge insertion axis is written only after a finite, non-zero axis
        /// is assigned.
        /// </summary>
        public Vec3 AxisInsertionForBridge = Vec3.NaN;
		public ProstheticToothPreset.ProductionBlankAlignment ProstheticProductionBlankAlignment;
		public bool? IsPartTypeProstheticBaseWithTeeth;
		public BarInformation BarInformation;
		public int? ConstructionFileIndex;
		public ProstheticBiteTemplateInfo ProstheticBiteTemplate;
	}

	/// <summary>
	/// Drill record with start and end points, diameter, keyword and teeth; none of its fields has
	/// a Specified switch.
	/// </summary>
	[Serializable]
	public class DrillInfo
	{
		public Vec3 Start;
		public Vec3 End;
		public float Diameter;
		public string Keyword;
		public List<int> Teeth;
	}
}
