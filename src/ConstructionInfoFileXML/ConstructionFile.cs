/*
 * Describes one output file of a construction as a record for XmlSerializer: its file names,
 * material, hashes, teeth, part type, placement matrices and axes, attachments, drill data,
 * production blank and bar design input. Most optional members are paired with an [XmlIgnore] bool
 * named after them plus Specified. XmlSerializer reads that flag when writing and leaves the
 * member out when it is false. The initial values Vec3.NaN, Matrix4.Zero, null and empty lists act
 * as unset markers that these flags reject, so a freshly built instance writes none of the flagged
 * members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

using DentalBaseDotNet;
using PartialInfoFileXML;
using DentalData;
using DentalData.ProstheticToothPreset;
using DentalData.ModelBuilderSettings;
using DentalConfig;

namespace ConstructionInfoFileXML
{
	[Serializable]
	public class ConstructionFile
	{
		/// "FileName"
		/// <summary>
		/// The filename should never be null or empty. It is the filename of the data.
		/// The extension is ".dat" after a save process, but might also vary due to encryption after a file on disk compatibility save.
		/// </summary>
		public string Filename = "";

		/// <summary>
		/// No Specified flag here: a null value is left out, while an empty string is written as an
		/// empty element.
		/// </summary>
		public string FilenameEncrypted;

		public string FilenameDecrypted;

		/// <summary>
		/// Written only when the name holds a non-whitespace character; null, "" or "   " leave the
		/// element out.
		/// </summary>
		[XmlIgnore]
		public bool FilenameAdditionalEnlargedModelSpecified => !String.IsNullOrWhiteSpace(FilenameAdditionalEnlargedModel);
		/** "FilenameTeethEnlarged" */
		public string FilenameAdditionalEnlargedModel = null;

		/// <summary>
		/// These three names start null and have no Specified flag, so they appear only once
		/// assigned.
		/// </summary>
		public string FilenameAdditionalFullDentureOversizeSurfaceBase = null;
		public string FilenameAdditionalFullDentureOversizeSurfaceTeeth = null;
		public string FilenameAdditionalFullDentureSurfaceTeeth = null;

		/// <summary>
		/// Besides blank text, the placeholder "-" is also suppressed, so "-" and " " both produce
		/// no MaterialColor element, while any other text is written.
		/// </summary>
		[XmlIgnore]
		public bool MaterialColorSpecified => !String.IsNullOrWhiteSpace(MaterialColor) && MaterialColor != "-";
		/** "MaterialColor" */
		public string MaterialColor;

		/// "Material"
		public string Material = "";

		/// "MaterialName"
		public string MaterialName = "";

		/// "MaterialPostfix"
		public string MaterialPostfix = "";

		/// "H"
		public double Height = 0.0f;

		/// <summary>
		/// Only the SHA-256 hash has a flag; FileHashSHA1 below is always written, as an empty
		/// element while it keeps its "" default.
		/// </summary>
		[XmlIgnore]
		public bool FileHashSHA256Specified => !String.IsNullOrWhiteSpace(FileHashSHA256);
		/// "Hash"
		public string FileHashSHA1 = "";

		/// "HashSHA256"
		public string FileHashSHA256 = "";

		/// <summary>
		/// Both mismatch hashes start null and are written only once set to non-blank text.
		/// </summary>
		[XmlIgnore]
		public bool FileHashMismatchLastSaveFileForProductionSpecified => !String.IsNullOrWhiteSpace(FileHashMismatchLastSaveFileForProduction);
		/// "HashMismatchLastSaveFileForProd"
		public string FileHashMismatchLastSaveFileForProduction;

		[XmlIgnore]
		public bool FileHashMismatchLastSaveFileForProductionSHA256Specified => !String.IsNullOrWhiteSpace(FileHashMismatchLastSaveFileForProductionSHA256);
		/// "HashMismatchLastSaveFileForProdSHA256"
		public string FileHashMismatchLastSaveFileForProductionSHA256;

		/// "HashRecTyp"
		public string ReconstructionTypeHashSHA1 = "";

		/// "HashParam"
		public string ParameterHashSHA1 = "";

		/// "PName"
		public string PartName;

		/// "PNr"
		public List<int> ToothNumbers = new List<int>();

		/// "PType"
		public string PartType = "Undefined";

		/// <summary>
		/// Nullable flag pattern: null means unknown and writes nothing, while true and false are
		/// both written.
		/// </summary>
		[XmlIgnore]
		public bool IsThimbleSuprastructureDesignSpecified => IsThimbleSuprastructureDesign.HasValue;

		/// "IsThimb"
		public bool? IsThimbleSuprastructureDesign;

		[XmlIgnore]
		public bool IsThimbleSubstructureDesignSpecified => IsThimbleSubstructureDesign.HasValue;

		/// "IsLowThimb"
		public bool? IsThimbleSubstructureDesign;

		/// "ThimbNr"
		[XmlIgnore]
		public bool ThimbleToothNumbersSpecified => null != ThimbleToothNumbers && ThimbleToothNumbers.Count > 0;
		/// <summary>
		/// Null and empty lists are both suppressed by the flag above, so an instance without
		/// thimble teeth writes no element.
		/// </summary>
		public List<int> ThimbleToothNumbers = new List<int>();

		/// "SDate"
		public string SaveTime = DateTime.Now.ToString("yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture);

		[XmlIgnore]
		public bool IsMergedWithWaxupBottomSpecified => IsMergedWithWaxupBottom.HasValue;
		/** "IsMergedWWB" */
		public bool? IsMergedWithWaxupBottom;

		[XmlArray("MergedAttachments")]
		[XmlArrayItem("Attachment")]
		[XmlIgnore]
		public bool MergedAttachmentsSpecified => null != MergedAttachments && MergedAttachments.Count > 0;
		public List<MergedAttachment> MergedAttachments = new List<MergedAttachment>();

		[XmlArray("SurroundingAttachments")]
		[XmlArrayItem("SurroundingAttachment")]
		[XmlIgnore]
		public bool SurroundingAttachmentsSpecified => null != SurroundingAttachments && SurroundingAttachments.Count > 0;
		/// "SurAtt"
		public List<SurroundingAttachment> SurroundingAttachments = new List<SurroundingAttachment>();

		/// "ExpInfo"
		public string ExportInformation;

		/// <summary>
		/// A matrix that is all zero, contains NaN or infinity, or equals identity is omitted, so
		/// both the Zero default and a pure identity rotation leave no element; after reading, an
		/// identity therefore comes back as Matrix4.Zero.
		/// </summary>
		[XmlIgnore]
		public bool ZRotationMatrixSpecified => !ZRotationMatrix.isZero && !ZRotationMatrix.isNaN_Or_Infinity && ZRotationMatrix != Matrix4.Identity;
		/// "RotMRoll"
		public Matrix4 ZRotationMatrix = Matrix4.Zero;

		/// <summary>
		/// Same rule as ZRotationMatrix: only a finite, non-zero, non-identity transform is
		/// written.
		/// </summary>
		[XmlIgnore]
		public bool MatrixToScanDataFilesSpecified => !MatrixToScanDataFiles.isZero && !MatrixToScanDataFiles.isNaN_Or_Infinity && MatrixToScanDataFiles != Matrix4.Identity;
		/// "MatScan"
		public Matrix4 MatrixToScanDataFiles = Matrix4.Zero;

		[XmlIgnore]
		public bool SLMOptimizedSpecified => SLMOptimized.HasValue;
		/// "SLM"
		public bool? SLMOptimized;

		/// <summary>
		/// Written only when the value is true: null and false both suppress the element, so a
		/// stored false reads back as null.
		/// </summary>
		[XmlIgnore]
		public bool InconsistencyWarningSpecified => InconsistencyWarning.GetValueOrDefault(false);
		/// "IrregP"
		public bool? InconsistencyWarning;

		/// <summary>
		/// The NaN default and a zero-length axis both count as unset; any finite non-zero vector
		/// is written.
		/// </summary>
		[XmlIgnore]
		public bool BridgeSplitAxisSpecified => !BridgeSplitAxis.isNaN_Or_Infinity && !BridgeSplitAxis.isZeroVector;
		/// "BrSplAx"
		public Vec3 BridgeSplitAxis = Vec3.NaN;

		[XmlIgnore]
		public bool DrillInfoListSpecified => null != DrillInfoList && DrillInfoList.Count > 0;
		/// "DrInfL"
		public List<DrillInfo> DrillInfoList = new List<DrillInfo>();

		/// <summary>
		/// DrillHoles has no initializer and starts null; the flag treats null and empty alike.
		/// </summary>
		[XmlIgnore]
		public bool DrillHolesSpecified => null != DrillHoles && DrillHoles.Count > 0;
		/// "DrHols"
		[XmlArray("DrillHoles")]
		[XmlArrayItem("DrillHole")]
		public List<DrillHole> DrillHoles;

		[XmlIgnore]
		public bool ModelImplantBoundaryCurvesSpecified => null != ModelImplantBoundaryCurves && ModelImplantBoundaryCurves.Count > 0;
		/// "ModImpBound"
		public List<ModelImplantBoundaries> ModelImplantBoundaryCurves = new List<ModelImplantBoundaries>();
		
		/// <summary>
		/// Null or empty mapping lists are left out; otherwise each pair becomes an LBKeyTNValue
		/// item inside STLFlagLowByteToTeeth.
		/// </summary>
		[XmlIgnore]
		public bool CAMSTLLowByteFlagToToothNumberSpecified => null != CAMSTLLowByteFlagToToothNumber && CAMSTLLowByteFlagToToothNumber.Count > 0;
		[XmlArray("STLFlagLowByteToTeeth")]
		[XmlArrayItem("LBKeyTNValue")]
		public List<KeyValuePairXML<int, int>> CAMSTLLowByteFlagToToothNumber = new List<KeyValuePairXML<int, int>>();

		[XmlIgnore]
		public bool HasVirtualGingivaDesignSpecified => HasVirtualGingivaDesign.HasValue;
		/** "HasVG" */
		public bool? HasVirtualGingivaDesign;

		/// "ProductionBlank"
		// This value should never be null in a project file created after mid 2015 - a warning might be displayed due to that case.
		[XmlIgnore]
		public bool HasProductionBlank => null != ProductionBlank;
		/// <summary>
		/// HasProductionBlank lacks the Specified suffix, so it only answers callers and does not
		/// gate writing; a null ProductionBlank is simply omitted by the serializer.
		/// </summary>
		public ProductionBlank ProductionBlank;

		/// <summary>
		/// An instance whose FileName is null counts as unset and is dropped entirely, even if its
		/// other members are filled.
		/// </summary>
		[XmlIgnore]
		public bool PartialFileInfoSpecified => null != PartialFileInfo && null != PartialFileInfo.FileName;
		/// "PartialFileInfo"
		public PartialFile PartialFileInfo;

		/// <summary>
		/// Each of the three estimated directions is written only when present, finite and
		/// non-zero, so a stored (0,0,0) is treated like null.
		/// </summary>
		[XmlIgnore]
		public bool EstimatedDirectionForCAMSpecified => EstimatedDirectionForCAM.HasValue && !EstimatedDirectionForCAM.Value.isNaN_Or_Infinity && !EstimatedDirectionForCAM.Value.isZeroVector;
		/// "EstDirForCAM"
		public Vec3? EstimatedDirectionForCAM;

		[XmlIgnore]
		public bool EstimatedDirectionOfDentalMidlineSpecified => EstimatedDirectionOfDentalMidline.HasValue && !EstimatedDirectionOfDentalMidline.Value.isNaN_Or_Infinity && !EstimatedDirectionOfDentalMidline.Value.isZeroVector;
		/// "EstDir"
		public Vec3? EstimatedDirectionOfDentalMidline;

		[XmlIgnore]
		public bool EstimatedAlignmentDirectionForCAMSpecified => EstimatedAlignmentDirectionForCAM.HasValue && !EstimatedAlignmentDirectionForCAM.Value.isNaN_Or_Infinity && !EstimatedAlignmentDirectionForCAM.Value.isZeroVector;
		/// "EstDirAli"
		public Vec3? EstimatedAlignmentDirectionForCAM;

		[XmlIgnore]
		public bool IsScrewRetainedSpecified => IsScrewRetained.HasValue;
		/// "isScrewRet"
		public bool? IsScrewRetained;

		/// <summary>
		/// Null must stay distinct from false here, and the HasValue flag keeps it that way by
		/// writing nothing for null.
		/// </summary>
		[XmlIgnore]
		public bool AdaptToGingivaHardDirectCutDoneSpecified => AdaptToGingivaHardDirectCutDone.HasValue;
		/// <summary>
		/// Was some hard direct cut performed to the part in respect of the gingiva.
		/// This information might be used during reconstruction.
		/// If this attribute is not set, then we have no information about it and the flag should be estimated in some way during reconstruction update.
		/// </summary>
		public bool? AdaptToGingivaHardDirectCutDone;

		[XmlIgnore]
		public bool ProstheticBaseIsUnderBridgeSpecified => ProstheticBaseIsUnderBridge.HasValue;
		/// "ProsBaseIsUnderBridge"
		public bool? ProstheticBaseIsUnderBridge;

		[XmlIgnore]
		public bool ProstheticBaseIsUnderBridgeAndWasAdaptedSpecified => ProstheticBaseIsUnderBridgeAndWasAdapted.HasValue;
		/// "ProsBaseIsUnderBridgeAndAdapted"
		public bool? ProstheticBaseIsUnderBridgeAndWasAdapted;

		[XmlIgnore]
		public bool ProstheticBaseIsUnderBridgeAndWasAdaptedToPartsInfoSpecified => !String.IsNullOrWhiteSpace(ProstheticBaseIsUnderBridgeAndWasAdaptedToPartsInfo);
		/** "ProsBaseIsUnderBridgeAndAdaptToPartsInfo" */
		public string ProstheticBaseIsUnderBridgeAndWasAdaptedToPartsInfo;

		[XmlIgnore]
		public bool IsOnAdaptedProstheticBaseSpecified => IsOnAdaptedProstheticBase.HasValue;
		/// "IsOnAdapProsBase"
		public bool? IsOnAdaptedProstheticBase;

		/// <summary>
		/// Unlike the estimated directions, this axis is a plain Vec3, so NaN rather than null
		/// marks it unset.
		/// </summary>
		[XmlIgnore]
		public bool AxisInsertionForBridgeSpecified => !AxisInsertionForBridge.isNaN_Or_Infinity && !AxisInsertionForBridge.isZeroVector;
		/// "InsertAxisBri"
		public Vec3 AxisInsertionForBridge = Vec3.NaN;

		[XmlIgnore]
		public bool ProstheticProductionBlankAlignmentSpecified => null != ProstheticProductionBlankAlignment;
		/// "ProsPBlAl"
		public ProductionBlankAlignment ProstheticProductionBlankAlignment;

		[XmlIgnore]
		public bool IsPartTypeProstheticBaseWithTeethSpecified => IsPartTypeProstheticBaseWithTeeth.HasValue;
		/// "IsPrRbWtTh"
		public bool? IsPartTypeProstheticBaseWithTeeth;

		/// <summary>
		/// Written only when bar design input exists; its slices are held in BarInformation.
		/// </summary>
		[XmlIgnore]
		public bool BarInformationSpecified => null != BarInformation;
		/// "Minimal Input Parameter for the next generation of bar design"
		public BarInformation BarInformation;
	}
}
