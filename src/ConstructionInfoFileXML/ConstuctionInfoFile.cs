using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace ConstructionInfoFileXML
{
	[Serializable]
	public class ScanFile
	{
		/// <summary>
		/// Will be the file name without any path
		/// </summary>
		public string FileName = "";
		public string FileHash = "";
		public string LoadedBy;
		public string PartType = "Undefined";
		/// <summary>
		/// The Specified properties follow the XmlSerializer pattern: when one returns false, its
		/// member is left out of the written XML.
		/// </summary>
		[XmlIgnore]
		public bool IsUnregisteredSpecified
		{
			get
			{
				return IsUnregistered != null;
			}
		}
		public bool? IsUnregistered;
		public Matrix4 TransformationMatrix;
		[XmlIgnore]
		public bool TransformationMatrixSpecified
		{
			get
			{
				// A zero or non-finite matrix is not written, so a default Matrix4 never appears
				// in the file.
				return !TransformationMatrix.isNaN_Or_Infinity && !TransformationMatrix.isZero;
			}
		}
		public string PartName;
		public List<int> ToothNumbers = new List<int>();
		[XmlIgnore]
		public bool ScanReplacementInfosSpecified
		{
			get
			{
				return ScanReplacementInfos != null && ScanReplacementInfos.Count > 0;
			}
		}
		public List<ScanReplacementInfo> ScanReplacementInfos = new List<ScanReplacementInfo>();
		[XmlIgnore]
		public bool DirectionToFrontTeethSpecified
		{
			get
			{
				// A zero-length direction is treated as unset and omitted.
				return DirectionToFrontTeeth != null && ((Vec3)DirectionToFrontTeeth).Length > 0;
			}
		}
		public Vec3? DirectionToFrontTeeth;
		[XmlIgnore]
		public bool DirectionToFrontTeethDefinedSpecified
		{
			get
			{
				// The defined flag is written only together with a usable direction, so it is
				// dropped whenever the direction is missing or zero.
				return DirectionToFrontTeethDefined != null && DirectionToFrontTeethSpecified;
			}
		}
		public bool? DirectionToFrontTeethDefined;
		[XmlIgnore]
		public bool DirectionToOppositJawSpecified
		{
			get
			{
				return DirectionToOppositJaw != null && ((Vec3)DirectionToOppositJaw).Length > 0;
			}
		}
		public Vec3? DirectionToOppositJaw;
		[XmlIgnore]
		public bool TransformationHasArticulatorOrientationAssumedSpecified
		{
			get
			{
				return TransformationHasArticulatorOrientationAssumed != null;
			}
		}
		public bool? TransformationHasArticulatorOrientationAssumed;
		[XmlIgnore]
		public bool IsRepairedToothScanSpecified
		{
			get
			{
				return IsRepairedToothScan != null;
			}
		}
		public bool? IsRepairedToothScan;
	}

	[Serializable]
	public class ScanTooth : Tooth
	{
	}

	public class ScanImplantReference
	{
		[XmlIgnore]
		public bool OrientationMatrixSpecified
		{
			get
			{
				return OrientationMatrix != null && !((Matrix4)OrientationMatrix).isZero;
			}
		}
		public Matrix4? OrientationMatrix;
		[XmlIgnore]
		public bool IsRegisteredToScanDataSpecified
		{
			get
			{
				return IsRegisteredToScanData != null;
			}
		}
		public bool? IsRegisteredToScanData;
		public string MeasurementType;
		public string MeasurementDescription;
		public string ScannerTypeDescription;
		public string ScannerSoftwareVersion;
		public string exoScanSoftwareVersion;
		public string exoScanPluginType;
		public string ImplantName;
	}

	[Serializable]
	public class ProductionBlankSupport
	{
		[XmlIgnore]
		public bool BelowPreparationSpecified
		{
			// Returns the flag value itself, so false is never written and reads back as null.
			get { return BelowPreparation.GetValueOrDefault(false); }
		}
		public bool? BelowPreparation;
		public Vec3 StartPoint = Vec3.NaN;
		public Vec3 EndPoint = Vec3.NaN;
		public double Diameter = double.NaN;

	}

	[Serializable]
	public class ProductionBlank
	{
		public string MaterialDescriptor;
		public string MaterialColor;
		public string MaterialType;
		public string MachineDescriptorLong;
		public string MachineNameInterop;
		public string MachineNameGeneric;
		public string MachineNameTranslated;
		public string SlotId;
		public string HolderName;

		public Matrix4 MatrixGenericMaterialBlankToMachineCoordinateSystem;

		public string BlankColorName;
		public Vec3 BlankZero = Vec3.NaN;
		public Vec3 BlankAxisX = Vec3.NaN;
		public Vec3 BlankAxisY = Vec3.NaN;
		public Vec3 BlankAxisZ = Vec3.NaN;

		public Matrix4 BlankMatrix;
		public double? BlankWidth;
		public double? BlankHeight;
		public double? BlankLength;

		public string BlankGeometryType;
		[XmlIgnore]
		public bool BlankProductionStrategySpecified
		{
			get { return !string.IsNullOrWhiteSpace(BlankProductionStrategy); }
		}

		public string BlankProductionStrategy;

		[XmlIgnore]
		public bool BlankScaleFactorSpecified
		{
			get { return BlankScaleFactor != null; }
		}
		public double? BlankScaleFactor;
		[XmlIgnore]
		public bool BlankScaleFactorWasEnteredByUserSpecified
		{
			// The user-entry flag is written only when the scale factor is also written and is a
			// finite positive number; for example a factor of 0 or NaN drops both the flag and its
			// context.
			get { return BlankScaleFactorWasEnteredByUser != null && BlankScaleFactorSpecified && !double.IsNaN(((double)BlankScaleFactor)) && !double.IsInfinity(((double)BlankScaleFactor)) && ((double)BlankScaleFactor) > 0; }
		}
		public bool? BlankScaleFactorWasEnteredByUser;
		[XmlIgnore]
		public bool BlankLotNrSpecified
		{
			get { return BlankLotNr != null; }
		}
		public string BlankLotNr;
		[XmlIgnore]
		public bool OrientedBlankBoxSpecified
		{
			get { return OrientedBlankBox != null; }
		}
		public OBox3CenterAndAxisRepresentation? OrientedBlankBox;
		public bool? BlankIsRotationSymmetric;

		[XmlIgnore]
		public bool ReconstructionMainAxisSpecified
		{
			// An axis counts only when finite and non-zero, while the center below may be the
			// origin.
			get { return !((Vec3)ReconstructionMainAxis).isNaN_Or_Infinity && !((Vec3)ReconstructionMainAxis).isZeroVector; }
		}
		public Vec3 ReconstructionMainAxis = Vec3.NaN;
		[XmlIgnore]
		public bool ReconstructionCenterSpecified
		{
			get { return !((Vec3)ReconstructionCenter).isNaN_Or_Infinity; }
		}
		public Vec3 ReconstructionCenter = Vec3.NaN;

		public Vec3 BlankSupportHolderAreaDirection = Vec3.NaN;
		[XmlIgnore]
		public bool SavedProductionBlankFilenameSpecified
		{
			get { return !string.IsNullOrEmpty(SavedProductionBlankFilename); }
		}
		public string SavedProductionBlankFilename;
		[XmlIgnore]
		public bool SavedProductionBlankSupportFilenameSpecified
		{
			get { return !string.IsNullOrEmpty(SavedProductionBlankSupportFilename); }
		}
		public string SavedProductionBlankSupportFilename;
		[XmlIgnore]
		public bool SavedProductionBlankSupportsSpecified
		{
			// This property does not match the name of Supports, so XmlSerializer does not use it
			// to decide whether Supports is written.
			get { return Supports != null && Supports.Count > 0; }
		}
		public List<ProductionBlankSupport> Supports = new List<ProductionBlankSupport>();
	}

	[Serializable]
	public class SurgicalGuideConfigurationInformation
	{
		public string SurgicalKitDataName;
		public string SurgicalKitKeyword;
		public bool? SurgicalKitSigned;

		public string SleeveEntryDescriptor;
		public string SleeveDisplayInformation;
		public string SleeveValidInfoSignatureV3;
		public string SleeveValidInfoSignature;
		public string SleeveSupplierVersion;
		public string SleeveSignatureDate;

		public string DrillEntryDescriptor;
		public string DrillDisplayInformation;
		public string DrillValidInfoSignatureV3;
		public string DrillValidInfoSignature;
		public string DrillSupplierVersion;
		public string DrillSignatureDate;

		public string DrillHandleEntryDescriptor;
		public string DrillHandleDisplayInformation;
		public string DrillHandleValidInfoSignatureV3;
		public string DrillHandleValidInfoSignature;
		public string DrillHandleSupplierVersion;
		public string DrillHandleSignatureDate;
	}

	[Serializable, welnodor.GenerateXmlSerializerInclude]
	public class ScanInfo : ConstuctionInfo
	{
		/// <summary>
		/// Defaults to true, so a ScanInfo is marked explicit unless a loaded file sets it
		/// otherwise.
		/// </summary>
		public bool IsExplicitScanInfo = true;

		/// <summary>
		/// Hides the base member with the same list, so the property has this type's own
		/// declaration for serialization.
		/// </summary>
		public new List<Tooth> Teeth
		{
			get
			{
				return base.Teeth;
			}
			set
			{
				base.Teeth = value;
			}
		}
	}

	[Serializable, welnodor.GenerateXmlSerializerInclude]
	public class ScanReplacementInfo
	{
		/// <summary>
		/// Unique in ScanInfo, to enabel the connection between different scan tasks of the patient (used by the collaboration case view).
		/// </summary>
		public int? ID;

		//------- info about the file we replace with input.
		/// <summary>
		/// File hash calculated for the content of input file ignoring embedded transformation matrix in the file.
		/// This should match the FileHash stored in ScanFile with the same ProductionDataName.
		/// </summary>
		public string OriginalFileHash;
		/// <summary>
		/// The ProductionDataName of the replaced ScanFile.
		/// </summary>
		public string OriginalName;
		/// <summary>
		/// The input of this session may be stored somewhere, we do not know yet. But e.g. a ConstructionInfo_NotYet_Backup_3D...designed.stl may have stored the input of this session.
		/// We need this info, because when file was loaded, a copy of the file was made, and we lost the informaton about the backup file of the original.
		/// </summary>
		public string OriginalFileName;
		/// <summary>
		/// Transformation for the original scan data IN THE ORIGINAL STORAGE, postprocessed AFTER lower modifications were applied.
		/// This is designed for the scans in the old systems storage.
		/// To transform coordinates from original to replaced storage postmultiplication is needed: _newp = _p * PostProcessedMatrixInStorage.
		/// </summary>
		public Matrix4 OriginalTransformationMatrix;
		[XmlIgnore]
		public bool OriginalTransformationMatrixSpecified
		{
			// As for ScanFile, a zero or non-finite matrix is left out.
			get { return !OriginalTransformationMatrix.isNaN_Or_Infinity && !OriginalTransformationMatrix.isZero; }
		}

		//---------- info about the file we use as replacement (usually after lower modifications!)
		/// <summary>
		/// The FileHash of the replacement file. Should match the FileHash in ScanFile, but the ProductionDataName is different.
		/// </summary>
		public string InputFileHash;
		/// <summary>
		/// The ProductionDataName of the replacement ScanFile.
		/// </summary>
		public string InputName;
		/// <summary>
		/// The input of this session may be stored somewhere, we do not know yet. But e.g. a ConstructionInfo_NotYet_Backup_3D...designed.stl may have stored the input of this session.
		/// We need this info, because when file was loaded, a copy of the file was made, and we lost the informaton about the backup file of the original.
		/// </summary>
		public string InputFileName;
		/// <summary>
		/// Transformation for the input data, original input data from FEM.
		/// To transform coordinates from the replaced to the original storage transformation the postmltiplication of the inverse is needed: _newp = _p * Inverse(this)
		/// </summary>
		public Matrix4 InputTransformationMatrix;
		[XmlIgnore]
		public bool InputTransformationMatrixSpecified
		{
			get { return !InputTransformationMatrix.isNaN_Or_Infinity && !InputTransformationMatrix.isZero; }
		}
		/// <summary>
		/// Type of replacement = how were the input data created? Can e.g. indicate that original data was repaired and input contains repaired data. This values are unknown to storage!
		/// </summary>
		public int ReplacementType;
	}

	[Serializable, welnodor.GenerateXmlSerializerInclude]
	public class ModelInformation
	{
		public string Keyword;

		public string DisplayInformation;

		public string Supplier;

		[XmlIgnore]
		public bool IsStudyModelTypeSpecified
		{
			get { return IsStudyModelType != null; }
		}
		public bool? IsStudyModelType;

		public bool? IsPlatedType;
		public string DieStyle;

		[XmlIgnore]
		public bool SpecialCaseNoStumpHolesType1Specified
		{
			get { return SpecialCaseNoStumpHolesType1 != null; }
		}
		public bool? SpecialCaseNoStumpHolesType1;
	}

	[Serializable]
	public class DebugToothInformation
	{
		[XmlIgnore]
		public bool DebugToothModelAutoPlacementCorrectionMatrixSpecified
		{
			get { return DebugToothModelAutoPlacementCorrectionMatrix != null && !((Matrix4)DebugToothModelAutoPlacementCorrectionMatrix).isNaN_Or_Infinity && !((Matrix4)DebugToothModelAutoPlacementCorrectionMatrix).isZero; }
		}
		public Matrix4? DebugToothModelAutoPlacementCorrectionMatrix;

		[XmlIgnore]
		public bool DebugToothModelAutoPlacementInfoSpecified
		{
			get { return !string.IsNullOrWhiteSpace(DebugToothModelAutoPlacementInfo); }
		}
		public string DebugToothModelAutoPlacementInfo;

		[XmlIgnore]
		public bool DebugAxisInsertionDefinedByUserSpecified
		{
			get { return DebugAxisInsertionDefinedByUser != null; }
		}
		public Vec3? DebugAxisInsertionDefinedByUser;

		[XmlIgnore]
		public bool DebugAxisInsertionEstimatedBySoftwareSpecified
		{
			get { return DebugAxisInsertionEstimatedBySoftware != null; }
		}
		public Vec3? DebugAxisInsertionEstimatedBySoftware;

		[XmlIgnore]
		public bool DebugAxisInsertionInfoSpecified
		{
			get { return !string.IsNullOrWhiteSpace(DebugAxisInsertionInfo); }
		}
		public string DebugAxisInsertionInfo;

		[XmlIgnore]
		public bool DebugInstantAnatomicMorphingInfoSpecified
		{
			get { return !string.IsNullOrWhiteSpace(DebugInstantAnatomicMorphingInfo); }
		}
		public string DebugInstantAnatomicMorphingInfo;
	}

	[Serializable, welnodor.GenerateXmlSerializerInclude]
	public class ProstheticDesignInfo
	{
		//! Parameterless constructor needed for serialization
		[Obsolete]
		public ProstheticDesignInfo()
		{
		}

		public ProstheticDesignInfo(Jaw jaw)
		{
			// Variables
			ToothPart toothPart = ProstheticModelAnalysisData.GetToothPartForStorage(jaw);
			// Construction cannot continue without the storage tooth part, because margin lines
			// and insertion directions are read from its mesh data.
			if (toothPart == null) throw new NullReferenceException();
			// Falls back to the reader identity matrix, then to the identity matrix; inverting gives the
			// map from stored coordinates back into the tooth part system, and the writer uses the
			// matrix itself, so reading after writing returns the original directions and points.
			Matrix4 inverseToothPartTransformation = (toothPart.GetMeshData_Matrix4("LoadToothPartMatrix") ?? toothPart.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Identity).Inverse();

			// Load
			ProstheticModelAnalysis = new ProstheticModelAnalysis(jaw);
			// Margin lines must be read before insertion directions only by convention; both use
			// the same inverse transformation so they end up in one coordinate system.
			GetMarginLines(jaw, inverseToothPartTransformation, toothPart);
			GetInsertionDirections(jaw, toothPart, inverseToothPartTransformation);
		}

		/// <summary>
		/// Dedicated insertion direction parts win over values stored on the tooth part; a part
		/// that is neither lower nor upper is ignored, and a later part of the same jaw overwrites
		/// an earlier one.
		/// </summary>
		private void GetInsertionDirections(Jaw jaw, ToothPart toothPart, Matrix4 toothPartTransformation)
		{
			// Try to get from model
			foreach (ToothPart directionPart in jaw.GetAllPartsByTypeOrderedByTypeList(ToothPartType.VOXELIZATIONINSERTIONDIRECTION))
			{
				if (directionPart.IsLower ?? false)
				{
					InsertionDirectionLowerJaw = directionPart.AxisOcclusal;
				}
				else if (directionPart.IsUpper ?? false)
				{
					InsertionDirectionUpperJaw = directionPart.AxisOcclusal;
				}
			}
			// Try to get from tooth
			if (InsertionDirectionLowerJaw == null)
			{
				InsertionDirectionLowerJaw = toothPart.GetMeshData_Direction("InsertionDirectionLowerJaw");
			}
			if (InsertionDirectionUpperJaw == null)
			{
				InsertionDirectionUpperJaw = toothPart.GetMeshData_Direction("InsertionDirectionUpperJaw");
			}
			// Set in toothpartcoordinateSystem
			if (InsertionDirectionLowerJaw != null)
			{
				InsertionDirectionLowerJaw = toothPartTransformation.MultDirMatrix((Vec3)InsertionDirectionLowerJaw);
			}
			if (InsertionDirectionUpperJaw != null)
			{
				InsertionDirectionUpperJaw = toothPartTransformation.MultDirMatrix((Vec3)InsertionDirectionUpperJaw);
			}
		}

		public void WriteToToothPartForStorage(Jaw jaw)
		{
			if (jaw == null) return;

			// Variables
			ToothPart toothPart = ProstheticModelAnalysisData.GetToothPartForStorage(jaw);
			if (toothPart == null) return;
			// Unlike the constructor, the matrix is not inverted, because writing maps from the
			// tooth part system into the stored system.
			Matrix4 toothPartTransformation = toothPart.GetMeshData_Matrix4("LoadToothPartMatrix") ?? toothPart.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix") ?? Matrix4.Identity;

			// Save settings
			DiscardMetaData(toothPart, jaw);
			// Must run after the discard step, which also drops the previous analysis on the
			// storage part.
			ProstheticModelAnalysis.WriteToToothPartForStorage(jaw);
			SetMarginLines(jaw, toothPartTransformation, toothPart);
			SetInsertionDirections(toothPart, toothPartTransformation);
		}

		private void SetInsertionDirections(ToothPart toothPart, Matrix4 toothPartTransformation)
		{
			// Set if data present
			if (InsertionDirectionLowerJaw != null)
			{
				toothPart.SetMeshData_Direction("InsertionDirectionLowerJaw", toothPartTransformation.MultDirMatrix((Vec3)InsertionDirectionLowerJaw), true, true);
			}
			if (InsertionDirectionUpperJaw != null)
			{
				toothPart.SetMeshData_Direction("InsertionDirectionUpperJaw", toothPartTransformation.MultDirMatrix((Vec3)InsertionDirectionUpperJaw), true, true);
			}
		}

		/// <summary>
		/// A curve from a margin line part takes priority; the stored tooth part keys with the
		/// Upper and Lower suffix are only read when no such part supplied that jaw.
		/// </summary>
		private void GetMarginLines(Jaw jaw, Matrix4 toothPartTransformation, ToothPart toothPartForStorage)
		{
			// Try to get from model
			foreach (ToothPart marginLinePart in jaw.AllPartsOfType(DentalData.ToothPartType.BASEMODELSMARGINLINE))
			{
				if (marginLinePart.IsUpper ?? false)
				{
					DentureBaseMarginLineUpper = new SplineCurveData(marginLinePart, "ProstheticBaseBoundary", toothPartTransformation);
				}
				if (marginLinePart.IsLower ?? false)
				{
					DentureBaseMarginLineLower = new SplineCurveData(marginLinePart, "ProstheticBaseBoundary", toothPartTransformation);
				}
			}
			// Try to get from tooth
			if (DentureBaseMarginLineUpper == null)
			{
				DentureBaseMarginLineUpper = new SplineCurveData(toothPartForStorage, "ProstheticBaseBoundaryUpper", toothPartTransformation);
				// A struct built from absent keys is never null, so it is reset to null when no
				// points were found; otherwise the field would look present with empty data.
				if (DentureBaseMarginLineUpper?.Points == null) DentureBaseMarginLineUpper = null;
			}
			if (DentureBaseMarginLineLower == null)
			{
				DentureBaseMarginLineLower = new SplineCurveData(toothPartForStorage, "ProstheticBaseBoundaryLower", toothPartTransformation);
				if (DentureBaseMarginLineLower?.Points == null) DentureBaseMarginLineLower = null;
			}
		}

		/// <summary>
		/// A margin line part gets the shared key without suffix, while the storage part gets the
		/// jaw-specific keys, matching the keys read in GetMarginLines.
		/// </summary>
		private void SetMarginLines(Jaw jawToAddTo, Matrix4 toothPartTransformationMatrix, ToothPart toothPartForStorage)
		{
			// Set if part present
			foreach (ToothPart marginLinePart in jawToAddTo.AllPartsOfType(ToothPartType.BASEMODELSMARGINLINE))
			{
				if (marginLinePart.IsUpper ?? false)
				{
					DentureBaseMarginLineUpper?.SetMeshData(marginLinePart, "ProstheticBaseBoundary", toothPartTransformationMatrix);
				}
				if (marginLinePart.IsLower ?? false)
				{
					DentureBaseMarginLineLower?.SetMeshData(marginLinePart, "ProstheticBaseBoundary", toothPartTransformationMatrix);
				}
			}
			// Set if data present
			if (DentureBaseMarginLineLower?.Points != null) DentureBaseMarginLineLower?.SetMeshData(toothPartForStorage, "ProstheticBaseBoundaryLower", toothPartTransformationMatrix);
			if (DentureBaseMarginLineUpper?.Points != null) DentureBaseMarginLineUpper?.SetMeshData(toothPartForStorage, "ProstheticBaseBoundaryUpper", toothPartTransformationMatrix);
		}

		public void DiscardMetaData(ToothPart toothPartForStorage, Jaw jawToAddTo)
		{
			ProstheticModelAnalysisData.DiscardPreviousAnalysis(new List<ToothPart>() { toothPartForStorage });
			DiscardMarginLineMetaData(toothPartForStorage, jawToAddTo);
			DiscardInsertionDirectionMetaData(toothPartForStorage);
		}

		/// <summary>
		/// Clears all three key names on every margin line part and on the storage part, so a key
		/// written under either naming scheme is removed.
		/// </summary>
		private void DiscardMarginLineMetaData(ToothPart toothPartForStorage, Jaw jawToAddTo)
		{
			if (toothPartForStorage == null) return;
			List<ToothPart> toLoopThrough = jawToAddTo.AllPartsOfType(ToothPartType.BASEMODELSMARGINLINE);
			// The list returned by AllPartsOfType has the storage part appended to it; this
			// assumes the call returns a list the caller may change.
			toLoopThrough.Add(toothPartForStorage);
			foreach (ToothPart part in toLoopThrough)
			{
				SplineCurveData.ClearMetaData(part, "ProstheticBaseBoundary");
				SplineCurveData.ClearMetaData(part, "ProstheticBaseBoundaryLower");
				SplineCurveData.ClearMetaData(part, "ProstheticBaseBoundaryUpper");
			}
		}

		private static void DiscardInsertionDirectionMetaData(ToothPart tp)
		{
			if (tp == null) return;
			List<string> metaDataKeys = new List<string>();
			metaDataKeys.Add("InsertionDirectionLowerJaw");
			metaDataKeys.Add("InsertionDirectionUpperJaw");
			foreach (string key in metaDataKeys)
			{
				// Keys are cleared by setting a null int, which is the same removal ClearMetaData
				// uses for every key type.
				tp.SetMeshData_Int(key, null);
			}
		}

		public ProstheticModelAnalysis ProstheticModelAnalysis = null;
		public SplineCurveData? DentureBaseMarginLineUpper;
		public SplineCurveData? DentureBaseMarginLineLower;
		public Vec3? InsertionDirectionLowerJaw;
		public Vec3? InsertionDirectionUpperJaw;
	}

	/// <summary>
	/// A value type, so a field of this type is copied on assignment, and the nullable wrappers in
	/// ProstheticDesignInfo are what mark a missing curve.
	/// </summary>
	[Serializable, welnodor.GenerateXmlSerializerInclude]
	public struct SplineCurveData
	{
		/// <summary>
		/// Read from tooth part. All Vec3 of the curve are saved in global coordinate system, but the tooth part may be placed in an individual coordinates system to enable other coordinate systems in the C# code.
		/// </summary>
		/// <param name="toothPartForStorage">The ToothPar or jaw for storage.</param>
		/// <param name="nameOfMetaData">Name of the MeasurementData (ConstructionInfokeyvalueProstheticBaseBoundary for a simple curve or ProstheticBaseBoundaryLower for separated curve)</param>
		/// <param name="linearTransformationMatrix">Matrix which transforms the curve from the global coordinate system to the coordinate system where the curve will be saved in.</param>
		public SplineCurveData(ToothPart toothPartForStorage, string nameOfMetaData, Matrix4 linearTransformationMatrix)
		{
			// Each of the five values lives under its own key, made from the given name plus a
			// fixed suffix; ClearMetaData removes exactly these five.
			Points = toothPartForStorage.GetMeshData_PointArray(nameOfMetaData + "_Points");
			if (Points != null) // If there was no data, remain empty
			{
				for (int i = 0; i < Points.Count; i++)
				{
					// The point list is changed in place, so the transformation applies to the
					// list returned by the mesh data call.
					Points[i] = linearTransformationMatrix.Mult(Points[i]);
				}
			}
			Directions = toothPartForStorage.GetMeshData_DirectionArray(nameOfMetaData + "_Directions");
			if (Directions != null) // If there was no data, remain empty
			{
				for (int i = 0; i < Directions.Count; i++)
				{
					Directions[i] = linearTransformationMatrix.MultDirMatrix(Directions[i]);
				}
			}
			Types = toothPartForStorage.GetMeshData_IntArray(nameOfMetaData + "_Types");
			// Missing closed flag and spline type read as zero, so absence and an explicit zero
			// cannot be told apart after a load.
			ClosedCurve = toothPartForStorage.GetMeshData_Int(nameOfMetaData + "_closedCurve") ?? 0;
			SplineType = toothPartForStorage.GetMeshData_Int(nameOfMetaData + "_splineType") ?? 0;
		}

		/// <summary>
		/// Write data to tooth part. All Vec3 of the curve are saved in global coordinate system, but the tooth part may be placed in an individual coordinates system to enable other coordinate systems in the C# code. 
		/// </summary>
		/// <param name="toothPartForStorage">The ToothPart for storage.</param>
		/// <param name="nameOfMetaData">Name of the MeasurementData (ConstructionInfokeyvalueProstheticBaseBoundary for a simple curve or ProstheticBaseBoundaryLower for separated curve)</param>
		/// <param name="linearTransformationMatrix">Matrix which transforms the curve from the global coordinate system to the coordinate system where the curve will be saved in.</param>
		public void SetMeshData(ToothPart toothPartForStorage, string nameOfMetaData, Matrix4 linearTransformationMatrix)
		{
			// Points and directions are skipped when null, but types, closed flag and spline type
			// are always written, even when they are null or zero.
			if (Points != null) { toothPartForStorage.SetMeshData_PointArray(nameOfMetaData + "_Points", Points.Select(p => linearTransformationMatrix.Mult(p)), true); }
			if (Directions != null) { toothPartForStorage.SetMeshData_DirectionArray(nameOfMetaData + "_Directions", Directions.Select(d => linearTransformationMatrix.MultDirMatrix(d)), true, true); }
			toothPartForStorage.SetMeshData_IntArray(nameOfMetaData + "_Types", Types);
			toothPartForStorage.SetMeshData_Int(nameOfMetaData + "_closedCurve", ClosedCurve);
			toothPartForStorage.SetMeshData_Int(nameOfMetaData + "_splineType", SplineType);
		}

		public static void ClearMetaData(ToothPart tp, string nameOfMetaData)
		{
			if (tp == null || string.IsNullOrEmpty(nameOfMetaData)) return;
			List<string> metaDataKeys = new List<string>();
			metaDataKeys.Add(nameOfMetaData + "_Points");
			metaDataKeys.Add(nameOfMetaData + "_Directions");
			metaDataKeys.Add(nameOfMetaData + "_Types");
			metaDataKeys.Add(nameOfMetaData + "_closedCurve");
			metaDataKeys.Add(nameOfMetaData + "_splineType");
			foreach (string key in metaDataKeys)
			{
				tp.SetMeshData_Int(key, null);
			}
		}

		public List<Vec3> Points;
		public List<Vec3> Directions;
		public List<int> Types;
		public int ClosedCurve;
		public int SplineType;
	}

	public struct Plane
	{
		public Vec3? NormalVector;
		public Vec3? BasePoint;

		public Plane(Vec3 normal, Vec3 center)
		{
			NormalVector = normal;
			BasePoint = center;
		}

		public Plane(CPlane cplane)
		{
			// An invalid plane is kept as NaN vectors, not as null, so converting it back produces
			// a plane built from NaN values.
			if (!cplane.IsValid)
			{
				NormalVector = Vec3.NaN;
				BasePoint = Vec3.NaN;
				return;
			}
			NormalVector = cplane.Normal;
			BasePoint = cplane.Point;
		}

		public static CPlane ConvertPlaneToCPlane(Plane plane)
		{
			// Null components become NaN, so a default Plane converts to the same result as an
			// invalid one.
			return new CPlane(plane.NormalVector ?? Vec3.NaN, plane.BasePoint ?? Vec3.NaN);
		}
	}
}
