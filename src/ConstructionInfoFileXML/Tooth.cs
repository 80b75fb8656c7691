using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DentalData;
using DentalBaseDotNet;

using ProjectFileXML;

namespace ConstructionInfoFileXML {

    /// <summary>
    /// ConstructionInfoタグのToothタグを表します。
    /// </summary>
    [Serializable()]
    public class Tooth {
        /// <summary>
        /// 歯番を表します。
        /// </summary>
        public int Number;

        /// <summary>
        /// 補綴物タイプを表します。
        /// </summary>
        public ReconstructionType ReconstructionType;


        /// <summary>
        /// インプラントタイプを表します。
        /// </summary>
        public ImplantType ImplantType;

        /// <summary>
        /// アバットメントデザインについての情報を表します。
        /// </summary>
        public ConstructionInfoAbutmentDesignInformation AbutmentDesignInformation;

        /// <summary>
        /// Indicates if the model scan was carried out without a scan-body. This goes hand in hand with referencing the abutments via neighbor teeth
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private bool _FreeformScanPerformedSpecified;
        /// <summary>
        /// Whether this plain bool is written depends on the settable
        /// FreeformScanPerformedSpecified, not on its value.
        /// </summary>
        public bool FreeformScanPerformed;

        /// <summary>
        /// Indicates if the user manually requested up a cutback after generating the preform
        /// </summary>
        public bool CutbackPerformed;

        /// <summary>
        /// Indicates if the teeth of this crown are physically connected:
        /// Bridge & Implant tooth crowns share a joint, we are creating merged tooth models (stl) dependend on this flag
        /// Bridge: Checked in smiledesign / crown placement manually, influenced by smile-design-align button
        /// Implant: Checked if libraryentry flagged, influenced by smile-design-align button
        /// </summary>
        public System.Nullable<bool> IsConnectToMesialNeighbor;

        /// <summary>
        /// case:28425
        /// construction flag, how was the flag IsConnectToMesialNeighbor defined
        /// </summary>
        public System.Nullable<bool> IsConnectToMesialNeighborByGingivaOrSubstructureOrAppliance;

        /// <summary>
        /// The string name of the toothModel type.
        /// </summary>
        public string MarginBottomType;

        /// <summary>
        /// Written whenever it has a value, true or false; null leaves it out.
        /// </summary>
        public System.Nullable<bool> EmegenceProfileBorderIsBelowImplant;


        /// <summary>
        /// The name of the library that is used for the model fit for an implant restoration.
        /// </summary>
        public string ModelLabAnalogLibrary;

        /// <summary>
        /// Optional name of library used that is closer to implant retention mesh geometry for labside.
        /// </summary>
        public string ModelLabAnalogRetentionMesh;


        /// <summary>
        /// Klassifizierung der angulierten Schraubenkanals
        /// </summary>
        public System.Nullable<int> AngulatedScrewChannelType;



        /// <summary>
        /// Only true is stored; false is omitted on save and reads back as null.
        /// </summary>
        public System.Nullable<bool> AxisInsertionWasCheckedOrDefined;

        /// <summary>
        /// Schraubenwinkel in Grad
        /// </summary>
        public System.Nullable<double> AxisScrewAngulation;

        /// <summary>
        /// Matrix for virtual implant geometry.
        /// </summary>
        public System.Nullable<Matrix4> MatrixImplantGeometry;

        /// <summary>
        /// Target output construction file of ImplantPreparation process for generated preform datasets.
        /// </summary>
        public string MatrixImplantGeometryTargetOutputConstructionFile;

        /// <summary>
        /// Suprastrukturkonfiguration beschreibende Informationen
        /// </summary>
        public SurgicalGuideConfigurationInformation SurgicalGuideConfigurationInformation;

        /// <summary>
        /// Matrix for generated preform.
        /// </summary>
        public System.Nullable<Matrix4> MatrixPreform;

        /// <summary>
        /// The preform contains a min thickness violation.
        /// </summary>
        public System.Nullable<bool> PreformMinThicknessViolationOccured;

        /// <summary>
        /// The file name for virtual implant geometry.
        /// </summary>
        public string FilenameImplantGeometry;


        /// <summary>
        /// The SHA hash of the virtual implant geometry file.
        /// </summary>
        public string ImplantGeometryFileHashSHA;

        /// <summary>
        /// Implant library OEM specific descriptor for display purposes in 2D, 3D and ui.
        /// </summary>
        public string ImplantLibraryEntryDescriptor;

        /// <summary>
        /// Implant library OEM specific info for display purposes used in ui 2D, 3D and ui.
        /// </summary>
        public string ImplantLibraryEntryDisplayInformation;

        /// <summary>
        /// An optional OEM specific index/key to child implant library geometries that vary by platform size.
        /// </summary>
        public System.Nullable<int> ImplantOEMSpecificPlatformType;

        /// <summary>
        /// An optional OEM specific index/key to child implant library geometries that vary by platform type.
        /// </summary>
        public System.Nullable<int> ImplantOEMSpecificAngulatedScrewChannelType;

        /// <summary>
        /// Name of external tool used to create a screw channel for this library entry
        /// </summary>
        public string ImplantCreateScrewChannelWithExternalToolName;

        /// <summary>
        /// Parameters for external tool used to create a screw channel for this library entry
        /// </summary>
        public string ImplantCreateScrewChannelWithExternalToolParams;

        /// <summary>
        /// Currently the normlal case but in the future we might know implant types without interface and can direct mill their taperless geometry.
        /// </summary>
        public System.Nullable<bool> ImplantLibraryEntryWithInterface;

        /// <summary>
        /// Legacy flag
        /// </summary>
        public System.Nullable<bool> ImplantLibraryEntryWithPremillAbutmentCollider;

        /// <summary>
        /// SystemTypeCAD is not stored in the scan library dentaldb file, we therefore need to store it with the construction
        /// </summary>
        public ImplantLibraryCAMImportInformation ImplantLibraryCAMImportInformation;

        /// <summary>
        /// The pattern that is used for the the checks in automated partial denture or if only CAD is present.
        /// If empty, get default pattern from implant library overrides/ suggestions level. This is inferior of the CAM system
        /// </summary>
        public string ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords;

        /// <summary>
        /// This implant taperless milling is still experimental and will be switched off if this library entry flag is not true, to keep library different vendor libraries from conflicting
        /// </summary>
        public System.Nullable<bool> ImplantLibraryEntryHasAbutmentMinThickness;

        /// <summary>
        /// OEM compatible implant identifier.
        /// </summary>
        public string ImplantLibraryImplantCompatibilityID;

        /// <summary>
        /// OEM actual implant identifier. 
        /// </summary>
        public string ImplantLibraryImplantID;

        /// <summary>
        /// Allows postprocessing by vendor, must be visible in construction xml (since 3.5.13.2) as some vendors libraries have no signature or have errors in signature even for SCAN-body generated constructions.
        /// </summary>
        public string ImplantLibraryValidInfoSignature;

        /// <summary>
        /// Signature version
        /// </summary>
        public string ImplantLibraryValidInfoSignatureV2;

        /// <summary>
        /// Signature version
        /// </summary>
        public string ImplantLibraryValidInfoSignatureV3;

        /// <summary>
        /// Signature version
        /// </summary>
        public string ImplantLibraryValidInfoSignatureV4;

        /// <summary>
        /// Signature version with additional check for left right orientation in X.
        /// </summary>
        public string ImplantLibraryValidInfoSignatureV5;

        /// <summary>
        /// Signature version with additional RangeGroup check.
        /// </summary>
        public string ImplantLibraryValidInfoSignatureV6;

        /// <summary>
        /// Signature version with additional OEMSpecific check
        /// </summary>
        public string ImplantLibraryValidInfoSignatureV7;

        /// <summary>
        /// Custom field, only used in a vendor specific context. Version string that we store with implant library signature
        /// to check version for vendor specific flags. Later, the OemSpecific2 flag can be replaced with the value using this storage.
        /// </summary>
        public string ImplantLibrarySupplierVersion;

        /// <summary>
        /// Suppliers of implant libraries usually sign the geometry s.t. we can check correct assignment/unchanged state after the CAD.
        /// </summary>
        public string ImplantLibrarySignatureDate;

        /// <summary>
        /// The file name for virtual preform.
        /// </summary>
        public string FilenamePreform;

        /// <summary>
        /// The SHA hash of the virtual preform file.
        /// </summary>
        public string PreformFileHashSHA;

        /// <summary>
        /// The suggested strategy.
        /// </summary>
        public string SuggestedStrategy;

        /// <summary>
        /// Represents the scale factor for the preform
        /// </summary>
        public double ScaleFactorPreform;

        /// <summary>
        /// The name of the origin tooth library that the tooth model geometry was taken related to the specified part (for diagnostic purposes).
        /// </summary>
        public string ToothLibraryName;

        /// <summary>
        /// The tooth number of the origin tooth library that the tooth model geometry was taken related to the specified part (for diagnostic purposes).
        /// </summary>
        public int ToothLibraryToothNumber;

        /// <summary>
        /// The filename of the tooth model geometry.
        /// </summary>
        public string ToothModelFilename;

        /// <summary>
        /// The SHA hash of the tooth model file.
        /// </summary>
        public string ToothModelFilenameHashSHA;

        /// <summary>
        /// The matrix for tooth model.
        /// </summary>
        public System.Nullable<Matrix4> ToothModelMatrix;

        /// <summary>
        /// The file name for cut back tooth model
        /// </summary>
        public string CutBackToothModelFilename;

        /// <summary>
        /// The tooth library name for cut back tooth model
        /// </summary>
        public string CutBackToothLibraryName;

        /// <summary>
        /// The SHA hash of the tooth model file
        /// </summary>
        public string CutBackToothModelFilenameHashSHA;

        /// <summary>
        /// The matrix for cut back tooth model
        /// </summary>
        public System.Nullable<Matrix4> CutBackToothModelMatrix;

        /// <summary>
        /// The file name for cut back tooth model
        /// </summary>
        public string ThimbleCrownToothModelFilename;

        /// <summary>
        /// The tooth library name for cut back tooth model
        /// </summary>
        public string ThimbleCrownToothLibraryName;

        /// <summary>
        /// The SHA hash of the tooth model file
        /// </summary>
        public string ThimbleCrownToothModelFilenameHashSHA;

        /// <summary>
        /// The matrix for cut back tooth model
        /// </summary>
        public System.Nullable<Matrix4> ThimbleCrownToothModelMatrix;

        /// <summary>
        /// Is the a Thimble Crown physically present
        /// </summary>
        public System.Nullable<bool> ThimbleCrownPresent;

        /// <summary>
        /// A method of integrity checking for the Preform file
        /// </summary>
        public string PreformIdentifier;

        /// <summary>
        /// The Click point used to generate the segmentation on the tooth.
        /// </summary>
        public System.Nullable<Vec3> ToothSegmentationClickPoint;

        /// <summary>
        /// Written whenever not null, even when empty.
        /// </summary>
        public string FileNameAttachment;
        /// <summary>
        /// Written whenever it has a value, false included.
        /// </summary>
        public System.Nullable<bool> HasVirtualGingivaDesign;
        /// <summary>
        /// Both color strings are omitted when null or empty.
        /// </summary>
        public string ToothColor;
        public string ToothColorSelectionInCAD;
        /// <summary>
        /// Written whenever the reference is not null.
        /// </summary>
        public SmileDesignColorDefinition ToothColorSmileDesign;
        /// <summary>
        /// A non-empty name enables saving of the preparation margins, insertion scan axes and
        /// virtual preparation data.
        /// </summary>
        public string ToothScanFileName;
        /// <summary>
        /// Written whenever not null.
        /// </summary>
        public ScanImplantReference ExternallyMeasuredImplantReference;

        /// <summary>
        /// Die lokalen Preparation Margin/Line des Zahns.
        /// </summary>
        public List<Vec3> PreparationMargin = new List<Vec3>();

        /// <summary>
        /// Die lokalen Preparation Inner Margin/Line des Zahns.
        /// </summary>
        public List<Vec3> PreparationMarginInner = new List<Vec3>();

        /// <summary>
        /// Die lokalen Margin/Line des Zahns oder der Brücke oder des Corpusses etc.
        /// </summary>
        public List<Vec3> Margin = new List<Vec3>();

        /// <summary>
        /// Die lokalen Margin/Line des Landverbinders zwischen Corpus und Sekundärgerüst
        /// </summary>
        public List<Vec3> MarginOverpress = new List<Vec3>();

        /// <summary>
        /// Die lokalen Margin/Line des Emergenzprofils.
        /// </summary>
        public List<Vec3> MarginEmergenceProfile = new List<Vec3>();

        /// <summary>
        /// Die lokalen Margin/Line des Emergenzprofils nicht transformiert.
        /// </summary>
        public List<Vec3> MarginEmergenceProfileNotTransformed = new List<Vec3>();

        /// <summary>
        /// Die lokalen Margin/Line der IMPLANTGEOMETRY des Zahns.
        /// </summary>
        public List<Vec3> MarginImplantGeometry = new List<Vec3>();

        /// <summary>
        /// Die lokalen Margin/Line des Angulated Schraubenkanals des Zahns.
        /// </summary>
        public List<Vec3> MarginScrewOnImplantGeometry = new List<Vec3>();

        /// <summary>
        /// Die lokalen Margin/Line des Abutments auf den Implantat.
        /// </summary>
        public List<Vec3> MarginScrewOnTop = new List<Vec3>();

        /// <summary>
        /// Die lokale Margin/Line im Gelenk eines Hybridabutments.
        /// </summary>
        public List<Vec3> MarginScrewAboveAngulatedBend = new List<Vec3>();

        /// <summary>
        /// Die lokale Margin/Line des Stumpfes eines EndoCrownPost.
        /// </summary>
        public List<Vec3> MarginEndoCrownPost = new List<Vec3>();

        /// <summary>
        /// Die lokale Margin/Line des Stumpfes eines Thimble Crowns .
        /// </summary>
        public List<Vec3> MarginThimbleCrown = new List<Vec3>();

        /// <summary>
        /// Die lokale Margin/Line des Modellierbasis des virtuellen Zahnfleisches.;
        /// </summary>
        public List<Vec3> MarginVirtualGingivaBottom = new List<Vec3>();

        /// <summary>
        /// Die lokale Margin/Line des Modellierbasis des Waxups.
        /// </summary>
        public List<Vec3> MarginWaxupBottom = new List<Vec3>();

        /// <summary>
        /// Die lokale Margin/Line des geschliffenen Oberfläche des Stegs.
        /// </summary>
        public List<Vec3> MarginSplitBarSurface = new List<Vec3>();

        /// <summary>
        /// Interne Koordinaten des Schraubenkanals im Zahn.
        /// </summary>
        public Vec3 ScrewChannelStart = Vec3.NaN;

        /// <summary>
        /// Interne Koordinaten des angulierten Schraubenkanals im Zahn.
        /// </summary>
        public Vec3 ScrewChannelStartAngulated = Vec3.NaN;

        /// <summary>
        /// Interne Koordinaten des Schraubenkanals im Zahn.
        /// </summary>
        public Vec3 ScrewChannelEnd = Vec3.NaN;

        /// <summary>
        /// Die lokalen Achsinformationen für die Einschubrichtung des Zahnstump im Bezug auf den statischen Scan.
        /// </summary>
        public Vec3 AxisInsertionScanInfo = Vec3.NaN;

        /// <summary>
        /// Die lokalen Achsinformationen für die Einschubrichtung des Zahnstump im Bezug auf den statischen Scan der inneren Kavität.
        /// </summary>
        public Vec3 AxisInsertionInnerScanInfo = Vec3.NaN;

        /// <summary>
        /// Die lokale Achsenstruktur des Zahns (asymetrisch, orientierend an das Implantat).
        /// </summary>
        public Vec3 AxisImplantAsymetric = Vec3.NaN;

        /// <summary>
        /// Die lokale Achsenstruktur des Zahns.
        /// </summary>
        public Vec3 Axis = Vec3.NaN;

        /// <summary>
        /// Die lokale Achsenstruktur des Zahns einen Tick tiefer auf der Höhe der Occlusal Plane bzw des Zahns.
        /// </summary>
        public Vec3 AxisOcclusalOfToothModel = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung der Mesialen Achse
        /// </summary>
        public Vec3 AxisMesial = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung der Buccalen Achse
        /// </summary>
        public Vec3 AxisBuccal = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung der Teleskop Achse
        /// </summary>
        public Vec3 AxisTelescope = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung der Schraubenkanalachse in der Bar.
        /// </summary>
        public Vec3 AxisScrew = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung der Schraubenkanalachse auf Höhe der Bar.
        /// </summary>
        public Vec3 AxisScrewInPartAboveAbutment = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung der obere Bar.
        /// </summary>
        public Vec3 AxisBiteSplintTop = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung der  obere Bar.
        /// </summary>
        public Vec3 AxisBarTop = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung der SurgicalGuideBase.
        /// </summary>
        public Vec3 AxisSurgicalGuide = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung der zementierenden Fläche eines EndoCrownPost.
        /// </summary>
        public Vec3 AxisEndoCrownPost = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung / Achse des Boden eines ThimbleCrowns.
        /// </summary>
        public Vec3 AxisThimbleCrownBottom = Vec3.NaN;



        /// <summary>
        /// Angle between top of abutment and force line of axis implant
        /// </summary>
        public double AngleAbutmentTopToAxisImplant = double.NaN;

        /// <summary>
        /// Die lokale Richtung der Implantatbasis.
        /// </summary>
        public Vec3 AxisImplant = Vec3.NaN;

        /// <summary>
        /// Die lokale Richtung des Abutment darüber.
        /// </summary>
        public Vec3 AxisAbutmentTop = Vec3.NaN;
        /// <summary>
        /// Both bottom axes are omitted when NaN, infinite or zero.
        /// </summary>
        public Vec3 AxisWaxupBottom = Vec3.NaN;
        public Vec3 AxisVirtualGingivaBottom = Vec3.NaN;

        /// <summary>
        /// referenz-koordinatensystem punkt (z coord extract of point from implant library entry)
        /// </summary>
        public Vec3 ImplantReferencePointForAbutmentLimits = Vec3.NaN;
        /// <summary>
        /// Like the transformed point, only NaN or infinite counts as unset; the origin is written.
        /// </summary>
        public Vec3 ImplantReferencePointForAbutmentLimitsNotTransformed = Vec3.NaN;

        /// <summary>
        /// optional abutment, geometric position of screw opening center
        /// </summary>
        public Vec3 ScrewCenter = Vec3.NaN;

        /// <summary>
        /// optional ti base, diameter of screw opening
        /// </summary>
        public double ScrewDiameter = double.NaN;
        /// <summary>
        /// Both overpress axes drop zero and non-finite vectors.
        /// </summary>
        public Vec3 AxisOverpress = Vec3.NaN;

        public Vec3 AxisOverpressScrewChannel = Vec3.NaN;
        /// <summary>
        /// A position: written unless NaN or infinite, so the zero vector is kept.
        /// </summary>
        public Vec3 ScrewCenterOverpress = Vec3.NaN;

        /// <summary>
        /// x direction vector of the coordinate system in the bottom of the implant
        /// </summary>
        public Vec3 AxisReferenceCoordinateSystemImplant = Vec3.NaN;
        /// <summary>
        /// Written only when finite and non-zero, like the other axes.
        /// </summary>
        public Vec3 AxisReferenceCoordinateSystemImplantOrientation = Vec3.NaN;

        /// <summary>
        /// position vector of the coordinate system in the bottom of the implant
        /// </summary>
        public Vec3 ImplantReferenceCoordinateSystemPoint = Vec3.NaN;

        /// <summary>
        /// Das Zentrum des Zahns das während der Designphase z.B. zum Bewegen oder Skalieren verwendet wird.
        /// </summary>
        public Vec3 Center = Vec3.NaN;

        /// <summary>
        /// Legacy
        /// </summary>
        public Matrix4 ZRotationMatrix = Matrix4.Zero;
        /// <summary>
        /// These three follow the ZRotationMatrix rule: zero, identity and non-finite matrices are
        /// omitted, and identity loads back as Matrix4.Zero.
        /// </summary>
        public Matrix4 ZRotationMatrixAbutment = Matrix4.Zero;
        public Matrix4 ZRotationMatrixOverpress = Matrix4.Zero;
        public Matrix4 ZRotationMatrixDentureBase = Matrix4.Zero;

        /// <summary>
        /// Identity is written here; only zero or non-finite matrices are left out.
        /// </summary>
        public Matrix4 MatrixAttachment = Matrix4.Zero;
        /// <summary>
        /// Omitted when NaN, infinite or zero.
        /// </summary>
        public Vec3 AxisAttachment = Vec3.NaN;

        /// <summary>
        /// These axes drop zero and non-finite vectors.
        /// </summary>
        public Vec3 AxisModelStump = Vec3.NaN;
        public Vec3 AxisProstheticBasePocket = Vec3.NaN;
        public Vec3 AxisProstheticBase = Vec3.NaN;
        /// <summary>
        /// Margin lists start empty, not null, and are written only when they hold at least one
        /// point.
        /// </summary>
        public List<Vec3> ProstheticBasePocketMargin = new List<Vec3>();
        public List<Vec3> ProstheticBaseOversizeMargin = new List<Vec3>();

        /// <summary>
        /// case:39230, we store the margin for 2110-bridge divider and can recalc the axis on load.
        /// </summary>
        public List<int> ProstheticBasePocketMarginBridgeToothNumbers;

        /// <summary>
        /// Written only when non-empty.
        /// </summary>
        public List<Vec3> ProstheticBaseMargin = new List<Vec3>();
        public List<Vec3> ProstheticToothBottomMargin = new List<Vec3>();



        /// <summary>
        /// Stores the alignment matrix (in model space relative to base) used for machining prosthetic tooth on the prosthetic base.
        /// </summary>
        public Matrix4 ProstheticToothBlankHolderAlignmentMatrix = Matrix4.Zero;

        /// <summary>
        /// The optional tooth set identifier for any prosthetic teeth used (so the same tooth set is always used for and shared with the base).
        /// </summary>
        public string ProstheticToothSetIdentifier;

        /// <summary>
        /// The optional tooth set name if similar prosthetic tooth set (same identifier) has a specific version.
        /// </summary>
        public string ProstheticToothSetNameForDisplay;

        /// <summary>
        /// The optional prosthetic tooth model file name (that is aligned to the base).
        /// </summary>
        public string ProstheticToothModelFilename;

        /// <summary>
        /// The optional prosthetic tooth model library name.
        /// </summary>
        public string ProstheticToothModelLibraryName;

        /// <summary>
        /// The optional prosthetic tooth model SHA hash of the file used to optimize tooth swapping (if available).
        /// </summary>
        public string ProstheticToothModelFileHashSHA;

        /// <summary>
        /// The version of the prosthetic tooth set the file name is used from.
        /// </summary>
        public string ProstheticToothSetVersion;

        /// <summary>
        /// The optional prosthetic tooth model checksum (if library uses checksum to verify data).
        /// </summary>
        public string ProstheticToothSetChecksum;

        /// <summary>
        /// The unique identifier for this prosthetic tooth in the base?
        /// </summary>
        public string ProstheticToothPresetUniqueIdentifier;

        /// <summary>
        /// The name of the preset on the precise base
        /// </summary>
        public string ProstheticToothPresetFileName;

        /// <summary>
        /// These nullable flags are written whenever they have a value, false included; null leaves
        /// them out.
        /// </summary>
        public System.Nullable<bool> ProstheticToothHasBasalAdaptions;

        public System.Nullable<bool> ProstheticToothRequireMachining;
        public System.Nullable<bool> ProstheticToothSetLibraryRequiredMachining;
        public System.Nullable<bool> ProstheticToothHasAnatomicalAreaChanges;
        public System.Nullable<bool> ProstheticToothWasScaled;

        /// <summary>
        /// The file format on export to mill used confidential format when tooth lib entry has flag.
        /// </summary>
        public System.Nullable<bool> ProstheticToothConfidentialFileFormat;

        /// <summary>
        /// Written whenever it has a value, false included.
        /// </summary>
        public System.Nullable<bool> PartialFrameworkContainsToothModel;

        public System.Nullable<bool> PartialFrameworkContainsTelescope;

        /// <summary>
        /// In Ortho Plan added, we add preparation margin based on OrthoAnchor to print the same margin lines in construction.
        /// Reason: Veneer morphology checks rely on margin lines, we need to calculate them once we have build the preform.
        /// </summary>
        public List<Vec3> VirtualPreparationMarginForVeneer = new List<Vec3>();
        /// <summary>
        /// These lists and the axes below are written only with a non-empty ToothScanFileName, like
        /// VirtualPreparationMarginForVeneer.
        /// </summary>
        public List<Vec3> VirtualPreparationMarginForCrown = new List<Vec3>();
        public List<Vec3> VirtualPreparationMarginForOrthoPlanVeneer = new List<Vec3>();
        public List<Vec3> VirtualPreparationMarginForOrthoPlanCrown = new List<Vec3>();
        public Vec3 VirtualPreparationAxisForVeneer = Vec3.NaN;
        public Vec3 VirtualPreparationAxisForCrown = Vec3.NaN;
        public Vec3 VirtualPreparationAxisForOrthoPlanVeneer = Vec3.NaN;
        public Vec3 VirtualPreparationAxisForOrthoPlanCrown = Vec3.NaN;
        /// <summary>
        /// Unlike the ZRotation matrices, identity is written here; only zero or non-finite
        /// matrices are omitted.
        /// </summary>
        public Matrix4 OrthoToothModelFromScanDataMatrix = Matrix4.Zero;
        /// <summary>
        /// Written whenever it has a value, false included.
        /// </summary>
        public System.Nullable<bool> OrthoToothModelHasBeenMoved;

        /// <summary>
        /// There is no ParametersUsedSpecified member, so the serializer writes this list whenever
        /// it is not null, including when it is empty.
        /// </summary>
        public List<Parameter> ParametersUsed = new List<Parameter>();

        /// <summary>
        /// Information to point to opposing jaw geometry for display only.
        /// </summary>
        public DebugToothInformation DebugToothInformation;

        /// <summary>
        /// XmlSerializer writes a member X only when a public bool XSpecified returns true. These
        /// flags carry [XmlIgnore] so they are not written themselves. All but
        /// FreeformScanPerformedSpecified are getter-only, so they are computed from the current
        /// field values and a load cannot change them. Here AbutmentDesignInformation is written
        /// only when the object exists and its AbutmentDesignVersion is above 0.
        /// </summary>
        [XmlIgnore]
        public bool AbutmentDesignInformationSpecified {
            // A null AbutmentDesignVersion counts as 0, so an object whose version is unset or 0
            // is dropped from the file with all its content.
            get { return AbutmentDesignInformation != null && AbutmentDesignInformation.AbutmentDesignVersion.GetValueOrDefault(0) > 0; }
        }

        /// <summary>
        /// This is the only flag in the class with a setter. It is backed by
        /// _FreeformScanPerformedSpecified, which starts false, so FreeformScanPerformed is written
        /// only after a caller sets this to true; setting FreeformScanPerformed alone leaves it out
        /// of the file. When reading, XmlSerializer sets this flag to true if the element is
        /// present, so a loaded value is written again on the next save.
        /// </summary>
        [XmlIgnore]
        public bool FreeformScanPerformedSpecified {
            get { return _FreeformScanPerformedSpecified; }
            set { _FreeformScanPerformedSpecified = value; }
        }

        [XmlIgnore]
        public bool IsConnectToMesialNeighborSpecified {
            // Written whenever a value is set, so an explicit false is stored and reads back as
            // false, while null reads back as null.
            get { return IsConnectToMesialNeighbor.HasValue; }
        }

        [XmlIgnore]
        public bool IsConnectToMesialNeighborByGingivaOrSubstructureOrApplianceSpecified {
            // Same as IsConnectToMesialNeighbor: false is written, only null is omitted.
            get { return IsConnectToMesialNeighborByGingivaOrSubstructureOrAppliance.HasValue; }
        }

        [XmlIgnore]
        public bool PreparationMarginSpecified {
            // The preparation margin is written only together with a non-empty ToothScanFileName.
            // Points stored without a scan file name are dropped on save. The same gate applies to
            // PreparationMarginInner, both insertion scan axes and every VirtualPreparation margin
            // and axis.
            get { return ToothScanFileNameSpecified && PreparationMargin != null && PreparationMargin.Count > 0; }
        }

        [XmlIgnore]
        public bool PreparationMarginInnerSpecified {
            get { return ToothScanFileNameSpecified && PreparationMarginInner != null && PreparationMarginInner.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginSpecified {
            get { return Margin != null && Margin.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginBottomTypeSpecified {
            get { return !string.IsNullOrWhiteSpace(MarginBottomType); }
        }

        [XmlIgnore]
        public bool MarginOverpressSpecified {
            get { return MarginOverpress != null && MarginOverpress.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginEmergenceProfileSpecified {
            get { return MarginEmergenceProfile != null && MarginEmergenceProfile.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginEmergenceProfileNotTransformedSpecified {
            get { return MarginEmergenceProfileNotTransformed != null && MarginEmergenceProfileNotTransformed.Count > 0; }
        }

        [XmlIgnore]
        public bool EmegenceProfileBorderIsBelowImplantSpecified {
            get { return EmegenceProfileBorderIsBelowImplant.HasValue; }
        }

        [XmlIgnore]
        public bool MarginImplantGeometrySpecified {
            get { return MarginImplantGeometry != null && MarginImplantGeometry.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginScrewOnImplantGeometrySpecified {
            get { return MarginScrewOnImplantGeometry != null && MarginScrewOnImplantGeometry.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginScrewOnTopSpecified {
            get { return MarginScrewOnTop != null && MarginScrewOnTop.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginScrewAboveAngulatedBendSpecified {
            get { return MarginScrewAboveAngulatedBend != null && MarginScrewAboveAngulatedBend.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginEndoCrownPostSpecified {
            get { return MarginEndoCrownPost != null && MarginEndoCrownPost.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginThimbleCrownSpecified {
            get { return MarginThimbleCrown != null && MarginThimbleCrown.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginVirtualGingivaBottomSpecified {
            get { return MarginVirtualGingivaBottom != null && MarginVirtualGingivaBottom.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginWaxupBottomSpecified {
            get { return MarginWaxupBottom != null && MarginWaxupBottom.Count > 0; }
        }

        [XmlIgnore]
        public bool MarginSplitBarSurfaceSpecified {
            get { return MarginSplitBarSurface != null && MarginSplitBarSurface.Count > 0; }
        }

        [XmlIgnore]
        public bool ScrewChannelStartSpecified {
            // Positions such as ScrewChannelStart use NaN as "unset" but, unlike the axes, keep
            // the zero vector, because the origin is a valid position. Example: (0,0,0) is
            // written, (NaN,0,0) is not.
            get { return !ScrewChannelStart.isNaN_Or_Infinity; }
        }

        [XmlIgnore]
        public bool ScrewChannelStartAngulatedSpecified {
            get { return !ScrewChannelStartAngulated.isNaN_Or_Infinity; }
        }

        [XmlIgnore]
        public bool ScrewChannelEndSpecified {
            get { return !ScrewChannelEnd.isNaN_Or_Infinity; }
        }

        [XmlIgnore]
        public bool AngulatedScrewChannelTypeSpecified {
            // A channel type of 0 is written; only null leaves it out.
            get { return AngulatedScrewChannelType.HasValue; }
        }

        [XmlIgnore]
        public bool AxisInsertionScanInfoSpecified {
            // Also requires a non-empty ToothScanFileName; zero and non-finite vectors count as no
            // axis.
            get { return ToothScanFileNameSpecified && !AxisInsertionScanInfo.isNaN_Or_Infinity && !AxisInsertionScanInfo.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisInsertionInnerScanInfoSpecified {
            get { return ToothScanFileNameSpecified && !AxisInsertionInnerScanInfo.isNaN_Or_Infinity && !AxisInsertionInnerScanInfo.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisInsertionWasCheckedOrDefinedSpecified {
            // Only true is written. False and null both leave the element out, so after a load the
            // value is either true or null.
            get { return AxisInsertionWasCheckedOrDefined.GetValueOrDefault(false); }
        }

        [XmlIgnore]
        public bool AxisImplantAsymetricSpecified {
            get { return !AxisImplantAsymetric.isNaN_Or_Infinity && !AxisImplantAsymetric.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisSpecified {
            // Axes start as Vec3.NaN and also treat the zero vector as unset, because a zero
            // vector has no direction. Both cases leave the element out. The same rule holds for
            // every axis property below unless noted.
            get { return !Axis.isNaN_Or_Infinity && !Axis.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisOcclusalOfToothModelSpecified {
            get { return !AxisOcclusalOfToothModel.isNaN_Or_Infinity && !AxisOcclusalOfToothModel.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisMesialSpecified {
            get { return !AxisMesial.isNaN_Or_Infinity && !AxisMesial.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisBuccalSpecified {
            get { return !AxisBuccal.isNaN_Or_Infinity && !AxisBuccal.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisTelescopeSpecified {
            get { return !AxisTelescope.isNaN_Or_Infinity && !AxisTelescope.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisScrewSpecified {
            get { return !AxisScrew.isNaN_Or_Infinity && !AxisScrew.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisScrewInPartAboveAbutmentSpecified {
            get { return !AxisScrewInPartAboveAbutment.isNaN_Or_Infinity && !AxisScrewInPartAboveAbutment.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisBiteSplintTopSpecified {
            get { return !AxisBiteSplintTop.isNaN_Or_Infinity && !AxisBiteSplintTop.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisBarTopSpecified {
            get { return !AxisBarTop.isNaN_Or_Infinity && !AxisBarTop.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisSurgicalGuideSpecified {
            get { return !AxisSurgicalGuide.isNaN_Or_Infinity && !AxisSurgicalGuide.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisScrewAngulationSpecified {
            // Only a positive angle in degrees is written. Zero, negative values and NaN are left
            // out (NaN > 0 is false), so an angle of 0 and "no angle" cannot be told apart after a
            // load.
            get { return AxisScrewAngulation.HasValue && AxisScrewAngulation.Value > 0; }
        }

        [XmlIgnore]
        public bool AxisEndoCrownPostSpecified {
            get { return !AxisEndoCrownPost.isNaN_Or_Infinity && !AxisEndoCrownPost.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisThimbleCrownBottomSpecified {
            get { return !AxisThimbleCrownBottom.isNaN_Or_Infinity && !AxisThimbleCrownBottom.isZeroVector; }
        }

        [XmlIgnore]
        public bool AngleAbutmentTopToAxisImplantSpecified {
            // Only NaN marks the angle as unset; the field starts at double.NaN, and the check
            // tests nothing else.
            get { return !double.IsNaN(AngleAbutmentTopToAxisImplant); }
        }

        [XmlIgnore]
        public bool AxisImplantSpecified {
            get { return !AxisImplant.isNaN_Or_Infinity && !AxisImplant.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisAbutmentTopSpecified {
            get { return !AxisAbutmentTop.isNaN_Or_Infinity && !AxisAbutmentTop.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisWaxupBottomSpecified {
            get { return !AxisWaxupBottom.isNaN_Or_Infinity && !AxisWaxupBottom.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisVirtualGingivaBottomSpecified {
            get { return !AxisVirtualGingivaBottom.isNaN_Or_Infinity && !AxisVirtualGingivaBottom.isZeroVector; }
        }

        [XmlIgnore]
        public bool ImplantReferencePointForAbutmentLimitsSpecified {
            // A position: only NaN or infinite components mark it unset, and the origin is
            // written.
            get { return !ImplantReferencePointForAbutmentLimits.isNaN_Or_Infinity ; }
        }

        [XmlIgnore]
        public bool ImplantReferencePointForAbutmentLimitsNotTransformedSpecified {
            get { return !ImplantReferencePointForAbutmentLimitsNotTransformed.isNaN_Or_Infinity; }
        }

        /// <summary>
        /// optionally can be specified after we check the connection type (screw-down or cemented) for the tooth.
        /// </summary>
        [XmlIgnore]
        public bool ScrewCenterSpecified {
            // The origin counts as a valid center and is written; only NaN or infinite components
            // leave it out.
            get { return !ScrewCenter.isNaN_Or_Infinity; }
        }

        /// <summary>
        /// optionally can be specified after we check the connection type (screw-down or cemented) for the tooth.
        /// </summary>
        [XmlIgnore]
        public bool ScrewDiameterSpecified {
            // Only NaN marks the diameter as unset; the field starts at double.NaN.
            get { return !double.IsNaN(ScrewDiameter); }
        }

        [XmlIgnore]
        public bool AxisOverpressSpecified {
            get { return !AxisOverpress.isNaN_Or_Infinity && !AxisOverpress.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisOverpressScrewChannelSpecified {
            get { return !AxisOverpressScrewChannel.isNaN_Or_Infinity && !AxisOverpressScrewChannel.isZeroVector; }
        }

        [XmlIgnore]
        public bool ScrewCenterOverpressSpecified {
            get { return !ScrewCenterOverpress.isNaN_Or_Infinity; }
        }

        [XmlIgnore]
        public bool MatrixImplantGeometrySpecified {
            // Unset means null, non-finite or all zeros; identity is written.
            get { return MatrixImplantGeometry.HasValue && !MatrixImplantGeometry.Value.isNaN_Or_Infinity && !MatrixImplantGeometry.Value.isZero; }
        }

        [XmlIgnore]
        public bool MatrixImplantGeometryTargetOutputConstructionFileSpecified {
            // A whitespace-only file name counts as unset.
            get { return !string.IsNullOrWhiteSpace(MatrixImplantGeometryTargetOutputConstructionFile); }
        }

        [XmlIgnore]
        public bool AxisReferenceCoordinateSystemImplantSpecified {
            get { return !AxisReferenceCoordinateSystemImplant.isNaN_Or_Infinity && !AxisReferenceCoordinateSystemImplant.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisReferenceCoordinateSystemImplantOrientationSpecified {
            get { return !AxisReferenceCoordinateSystemImplantOrientation.isNaN_Or_Infinity && !AxisReferenceCoordinateSystemImplantOrientation.isZeroVector; }
        }

        [XmlIgnore]
        public bool ImplantReferenceCoordinateSystemPointSpecified {
            // Unlike the other reference points, this position also treats the zero vector as
            // unset. A coordinate system point exactly at the origin is therefore not written.
            get { return !ImplantReferenceCoordinateSystemPoint.isNaN_Or_Infinity && !ImplantReferenceCoordinateSystemPoint.isZeroVector; }
        }

        [XmlIgnore]
        public bool SurgicalGuideConfigurationInformationSpecified {
            get { return SurgicalGuideConfigurationInformation != null; }
        }

        [XmlIgnore]
        public bool MatrixPreformSpecified {
            // This also gates PreformMinThicknessViolationOccured, so an omitted preform matrix
            // takes that flag with it.
            get { return MatrixPreform.HasValue && !MatrixPreform.Value.isNaN_Or_Infinity && !MatrixPreform.Value.isZero; }
        }

        [XmlIgnore]
        public bool PreformMinThicknessViolationOccuredSpecified {
            // Written only when the flag is true and MatrixPreform itself is written. False is
            // never stored, so after a load this field is either true or null. A violation
            // recorded without a valid preform matrix is lost on save.
            get { return MatrixPreformSpecified && PreformMinThicknessViolationOccured.HasValue && PreformMinThicknessViolationOccured.Value == true; }
        }

        [XmlIgnore]
        public bool FilenameImplantGeometrySpecified {
            // Besides null, empty and whitespace, the literal "uninitialized_string" in any letter
            // case also counts as no file name and is not written.
            get { return !string.IsNullOrWhiteSpace(FilenameImplantGeometry) && !FilenameImplantGeometry.Equals("uninitialized_string", StringComparison.InvariantCultureIgnoreCase); }
        }

        [XmlIgnore]
        public bool ImplantGeometryFileHashSHASpecified {
            // Hash, signature and version strings use IsNullOrEmpty, so a whitespace-only value is
            // still written. The implant IDs, tool name and tool parameters use IsNullOrWhiteSpace
            // and drop it.
            get { return !string.IsNullOrEmpty(ImplantGeometryFileHashSHA); }
        }

        [XmlIgnore]
        public bool ImplantLibraryEntryDescriptorSpecified {
            // This is the same test as IsNullOrEmpty, so a whitespace-only descriptor is written.
            get { return ImplantLibraryEntryDescriptor != null && ImplantLibraryEntryDescriptor != ""; }
        }

        [XmlIgnore]
        public bool ImplantLibraryEntryDisplayInformationSpecified {
            get { return ImplantLibraryEntryDisplayInformation != null && ImplantLibraryEntryDisplayInformation != ""; }
        }

        [XmlIgnore]
        public bool ImplantOEMSpecificPlatformTypeSpecified {
            // A platform key of 0 is a value and is written; only null leaves it out.
            get { return ImplantOEMSpecificPlatformType.HasValue; }
        }

        [XmlIgnore]
        public bool ImplantOEMSpecificAngulatedScrewChannelTypeSpecified {
            get { return ImplantOEMSpecificAngulatedScrewChannelType.HasValue; }
        }

        [XmlIgnore]
        public bool ImplantCreateScrewChannelWithExternalToolNameSpecified {
            get { return !String.IsNullOrWhiteSpace(ImplantCreateScrewChannelWithExternalToolName); }
        }

        [XmlIgnore]
        public bool ImplantCreateScrewChannelWithExternalToolParamsSpecified {
            get { return !String.IsNullOrWhiteSpace(ImplantCreateScrewChannelWithExternalToolParams); }
        }

        [XmlIgnore]
        public bool ImplantLibraryEntryWithInterfaceSpecified {
            get { return ImplantLibraryEntryWithInterface.HasValue; }
        }

        [XmlIgnore]
        public bool ImplantLibraryEntryWithPremillAbutmentColliderSpecified {
            get { return ImplantLibraryEntryWithPremillAbutmentCollider.HasValue; }
        }

        [XmlIgnore]
        public bool ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywordsSpecified {
            // The keywords are written only when ImplantLibraryEntryWithInterface is explicitly
            // false. With that flag null or true the keywords are dropped even if set, so changing
            // the interface flag also decides whether these keywords survive a save.
            get { return !string.IsNullOrEmpty(ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords) && ImplantLibraryEntryWithInterface.HasValue && !ImplantLibraryEntryWithInterface.Value; }
        }

        [XmlIgnore]
        public bool ImplantLibraryEntryHasAbutmentMinThicknessSpecified {
            // Only true is written. False and null are both omitted, so a stored false reads back
            // as null.
            get { return ImplantLibraryEntryHasAbutmentMinThickness.HasValue && ImplantLibraryEntryHasAbutmentMinThickness.Value; }
        }

        [XmlIgnore]
        public bool ImplantLibraryImplantCompatibilityIDSpecified {
            get { return !string.IsNullOrWhiteSpace(ImplantLibraryImplantCompatibilityID); }
        }

        [XmlIgnore]
        public bool ImplantLibraryImplantIDSpecified {
            get { return !string.IsNullOrWhiteSpace(ImplantLibraryImplantID); }
        }

        [XmlIgnore]
        public bool ImplantLibraryValidInfoSignatureSpecified {
            get { return !string.IsNullOrEmpty(ImplantLibraryValidInfoSignature); }
        }

        [XmlIgnore]
        public bool ImplantLibraryValidInfoSignatureV2Specified {
            get { return !string.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV2); }
        }

        [XmlIgnore]
        public bool ImplantLibraryValidInfoSignatureV3Specified {
            get { return !string.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV3); }
        }

        [XmlIgnore]
        public bool ImplantLibraryValidInfoSignatureV4Specified {
            get { return !string.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV4); }
        }

        [XmlIgnore]
        public bool ImplantLibraryValidInfoSignatureV5Specified {
            get { return !string.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV5); }
        }

        [XmlIgnore]
        public bool ImplantLibraryValidInfoSignatureV6Specified {
            get { return !string.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV6); }
        }

        [XmlIgnore]
        public bool ImplantLibraryValidInfoSignatureV7Specified {
            get { return !string.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV7); }
        }

        [XmlIgnore]
        public bool ImplantLibrarySupplierVersionSpecified {
            get { return !string.IsNullOrEmpty(ImplantLibrarySupplierVersion); }
        }

        [XmlIgnore]
        public bool ImplantLibrarySignatureDateSpecified {
            get { return !string.IsNullOrEmpty(ImplantLibrarySignatureDate); }
        }

        [XmlIgnore]
        public bool FilenamePreformSpecified {
            get { return FilenamePreform != null && FilenamePreform != ""; }
        }

        [XmlIgnore]
        public bool PreformFileHashSHASpecified {
            get { return !string.IsNullOrEmpty(PreformFileHashSHA); }
        }

        [XmlIgnore]
        public bool SuggestedStrategySpecified {
            // Only null counts as unset, so an empty string is still written as an empty element.
            // The same null-only rule applies to the tooth library name, the tooth model, cut-back
            // and thimble crown names and hashes, PreformIdentifier, FileNameAttachment and the
            // prosthetic tooth set identifier, display name, model file name and library name.
            get { return SuggestedStrategy != null; }
        }

        [XmlIgnore]
        public bool ScaleFactorPreformSpecified {
            // ScaleFactorPreform is a plain double that starts at 0, and 0 serves as "unset". Only
            // finite positive values are written: 0, negatives and NaN fail the > 0 test, and
            // positive infinity is excluded explicitly. Example: 1.05 is written, 0 and -1 are
            // not.
            get { return ScaleFactorPreform > 0 && !double.IsInfinity(ScaleFactorPreform); }
        }

        [XmlIgnore]
        public bool ToothLibraryNameSpecified {
            get { return ToothLibraryName != null; }
        }

        [XmlIgnore]
        public bool ToothLibraryToothNumberSpecified {
            // This is a plain int, and 0 stands for "unset", so tooth number 0 is never written.
            get { return ToothLibraryToothNumber != 0; }
        }

        [XmlIgnore]
        public bool ToothModelFilenameSpecified {
            get { return ToothModelFilename != null; }
        }

        [XmlIgnore]
        public bool ToothModelFilenameHashSHASpecified {
            get { return ToothModelFilenameHashSHA != null ; }
        }

        [XmlIgnore]
        public bool ToothModelMatrixSpecified {
            // The tooth model matrix is written only if it is present, finite and not all zeros.
            // An identity matrix is written here, unlike the ZRotation matrices.
            get { return ToothModelMatrix.HasValue && !ToothModelMatrix.Value.isNaN_Or_Infinity && !ToothModelMatrix.Value.isZero; }
        }

        [XmlIgnore]
        public bool CutBackToothModelFilenameSpecified {
            get { return CutBackToothModelFilename != null; }
        }

        [XmlIgnore]
        public bool CutBackToothLibraryNameSpecified {
            get { return CutBackToothLibraryName != null; }
        }

        [XmlIgnore]
        public bool CutBackToothModelFilenameHashSHASpecified {
            get { return CutBackToothModelFilenameHashSHA != null; }
        }

        [XmlIgnore]
        public bool CutBackToothModelMatrixSpecified {
            get { return CutBackToothModelMatrix.HasValue && !CutBackToothModelMatrix.Value.isNaN_Or_Infinity && !CutBackToothModelMatrix.Value.isZero; }
        }

        [XmlIgnore]
        public bool ThimbleCrownToothModelFilenameSpecified {
            get { return ThimbleCrownToothModelFilename != null; }
        }

        [XmlIgnore]
        public bool ThimbleCrownToothLibraryNameSpecified {
            get { return ThimbleCrownToothLibraryName != null; }
        }

        [XmlIgnore]
        public bool ThimbleCrownToothModelFilenameHashSHASpecified {
            get { return ThimbleCrownToothModelFilenameHashSHA != null; }
        }

        [XmlIgnore]
        public bool ThimbleCrownToothModelMatrixSpecified {
            get { return ThimbleCrownToothModelMatrix.HasValue && !ThimbleCrownToothModelMatrix.Value.isNaN_Or_Infinity && !ThimbleCrownToothModelMatrix.Value.isZero; }
        }

        [XmlIgnore]
        public bool ThimbleCrownPresentSpecified {
            get { return ThimbleCrownPresent.HasValue; }
        }

        [XmlIgnore]
        public bool PreformIdentifierSpecified {
            get { return PreformIdentifier != null; }
        }

        [XmlIgnore]
        public bool ToothSegmentationClickPointSpecified {
            // Null or non-finite points are omitted; the origin is written.
            get { return ToothSegmentationClickPoint.HasValue && !ToothSegmentationClickPoint.Value.isNaN_Or_Infinity; }
        }

        [XmlIgnore]
        public bool ZRotationMatrixSpecified {
            // Matrix4.Zero is the initial "never set" state, and identity is treated the same way,
            // so neither is written. A matrix saved as identity therefore loads back as
            // Matrix4.Zero: the element is absent and the field keeps its initializer. NaN or
            // infinite matrices are left out as well.
            get { return !ZRotationMatrix.isZero && !ZRotationMatrix.isNaN_Or_Infinity && ZRotationMatrix != Matrix4.Identity; }
        }

        [XmlIgnore]
        public bool ZRotationMatrixAbutmentSpecified {
            get { return !ZRotationMatrixAbutment.isZero && !ZRotationMatrixAbutment.isNaN_Or_Infinity && ZRotationMatrixAbutment != Matrix4.Identity; }
        }

        [XmlIgnore]
        public bool ZRotationMatrixOverpressSpecified {
            get { return !ZRotationMatrixOverpress.isZero && !ZRotationMatrixOverpress.isNaN_Or_Infinity && ZRotationMatrixOverpress != Matrix4.Identity; }
        }

        [XmlIgnore]
        public bool ZRotationMatrixDentureBaseSpecified {
            get { return !ZRotationMatrixDentureBase.isZero && !ZRotationMatrixDentureBase.isNaN_Or_Infinity && ZRotationMatrixDentureBase != Matrix4.Identity; }
        }

        [XmlIgnore]
        public bool MatrixAttachmentSpecified {
            // Unlike the ZRotation matrices, an identity attachment matrix is written. Only zero
            // and NaN or infinite matrices are left out.
            get { return !MatrixAttachment.isNaN_Or_Infinity && !MatrixAttachment.isZero; }
        }

        [XmlIgnore]
        public bool FileNameAttachmentSpecified {
            get { return FileNameAttachment != null; }
        }

        [XmlIgnore]
        public bool AxisAttachmentSpecified {
            get { return !AxisAttachment.isNaN_Or_Infinity && !AxisAttachment.isZeroVector; }
        }

        [XmlIgnore]
        public bool HasVirtualGingivaDesignSpecified {
            get { return HasVirtualGingivaDesign.HasValue; }
        }

        [XmlIgnore]
        public bool ToothColorSpecified {
            get { return !String.IsNullOrEmpty(ToothColor); }
        }

        [XmlIgnore]
        public bool ToothColorSelectionInCADSpecified {
            get { return !String.IsNullOrEmpty(ToothColorSelectionInCAD); }
        }

        [XmlIgnore]
        public bool ToothColorSmileDesignSpecified {
            // The cast to object makes this a plain reference null test, so any == operator
            // defined on SmileDesignColorDefinition plays no part in the decision.
            get { return (object)ToothColorSmileDesign != null; }
        }

        [XmlIgnore]
        public bool ToothScanFileNameSpecified {
            // Beyond the scan file name itself, this flag also gates the preparation margins, the
            // insertion scan axes and all virtual preparation margins and axes. Clearing the name
            // drops all of them from the next save.
            get { return !String.IsNullOrEmpty(ToothScanFileName); }
        }

        [XmlIgnore]
        public bool ExternallyMeasuredImplantReferenceSpecified {
            get { return ExternallyMeasuredImplantReference != null; }
        }

        [XmlIgnore]
        public bool AxisModelStumpSpecified {
            get { return !AxisModelStump.isNaN_Or_Infinity && !AxisModelStump.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisProstheticBasePocketSpecified {
            get { return !AxisProstheticBasePocket.isNaN_Or_Infinity && !AxisProstheticBasePocket.isZeroVector; }
        }

        [XmlIgnore]
        public bool AxisProstheticBaseSpecified {
            get { return !AxisProstheticBase.isNaN_Or_Infinity && !AxisProstheticBase.isZeroVector; }
        }

        [XmlIgnore]
        public bool ProstheticBasePocketMarginSpecified {
            get { return ProstheticBasePocketMargin != null && ProstheticBasePocketMargin.Count > 0; }
        }

        [XmlIgnore]
        public bool ProstheticBaseOversizeMarginSpecified {
            get { return ProstheticBaseOversizeMargin != null && ProstheticBaseOversizeMargin.Count > 0; }
        }

        [XmlIgnore]
        public bool ProstheticBasePocketMarginBridgeToothNumbersSpecified {
            // This list has no initializer and starts as null, unlike the margin lists, so the
            // null test matters here. Null and empty are both omitted.
            get { return ProstheticBasePocketMarginBridgeToothNumbers != null && ProstheticBasePocketMarginBridgeToothNumbers.Count > 0; }
        }

        [XmlIgnore]
        public bool ProstheticBaseMarginSpecified {
            get { return ProstheticBaseMargin != null && ProstheticBaseMargin.Count > 0; }
        }

        [XmlIgnore]
        public bool ProstheticToothBottomMarginSpecified {
            get { return ProstheticToothBottomMargin != null && ProstheticToothBottomMargin.Count > 0; }
        }
        
        [XmlIgnore]
        public bool ProstheticToothBlankHolderAlignmentMatrixSpecified {
            // This follows the same rule as the ZRotation matrices. Zero, identity and non-finite
            // matrices are all omitted, so an identity alignment comes back as Matrix4.Zero after
            // a load.
            get { return !ProstheticToothBlankHolderAlignmentMatrix.isZero && !ProstheticToothBlankHolderAlignmentMatrix.isNaN_Or_Infinity && ProstheticToothBlankHolderAlignmentMatrix != Matrix4.Identity; }
        }

        [XmlIgnore]
        public bool ProstheticToothSetIdentifierSpecified {
            get { return ProstheticToothSetIdentifier != null; }
        }

        [XmlIgnore]
        public bool ProstheticToothSetNameForDisplaySpecified {
            get { return ProstheticToothSetNameForDisplay != null; }
        }

        [XmlIgnore]
        public bool ProstheticToothModelFilenameSpecified {
            get { return ProstheticToothModelFilename != null; }
        }

        [XmlIgnore]
        public bool ProstheticToothModelLibraryNameSpecified {
            get { return ProstheticToothModelLibraryName != null; }
        }

        [XmlIgnore]
        public bool ProstheticToothModelFileHashSHASpecified {
            get { return !string.IsNullOrEmpty(ProstheticToothModelFileHashSHA); }
        }

        [XmlIgnore]
        public bool ProstheticToothSetVersionSpecified {
            get { return !string.IsNullOrEmpty(ProstheticToothSetVersion); }
        }

        [XmlIgnore]
        public bool ProstheticToothSetChecksumSpecified {
            get { return !string.IsNullOrEmpty(ProstheticToothSetChecksum); }
        }

        [XmlIgnore]
        public bool ProstheticToothPresetUniqueIdentifierSpecified {
            get { return !string.IsNullOrEmpty(ProstheticToothPresetUniqueIdentifier); }
        }

        [XmlIgnore]
        public bool ProstheticToothPresetFileNameSpecified {
            get { return !string.IsNullOrEmpty(ProstheticToothPresetFileName); }
        }

        [XmlIgnore]
        public bool ProstheticToothHasBasalAdaptionsSpecified {
            get { return ProstheticToothHasBasalAdaptions.HasValue; }
        }

        [XmlIgnore]
        public bool ProstheticToothRequireMachiningSpecified {
            get { return ProstheticToothRequireMachining.HasValue; }
        }

        [XmlIgnore]
        public bool ProstheticToothSetLibraryRequiredMachiningSpecified {
            get { return ProstheticToothSetLibraryRequiredMachining.HasValue; }
        }

        [XmlIgnore]
        public bool ProstheticToothHasAnatomicalAreaChangesSpecified {
            get { return ProstheticToothHasAnatomicalAreaChanges.HasValue; }
        }

        [XmlIgnore]
        public bool ProstheticToothWasScaledSpecified {
            get { return ProstheticToothWasScaled.HasValue; }
        }

        [XmlIgnore]
        public bool ProstheticToothConfidentialFileFormatSpecified {
            get { return ProstheticToothConfidentialFileFormat.HasValue; }
        }

        [XmlIgnore]
        public bool PartialFrameworkContainsToothModelSpecified {
            get { return PartialFrameworkContainsToothModel.HasValue; }
        }

        [XmlIgnore]
        public bool PartialFrameworkContainsTelescopeSpecified {
            get { return PartialFrameworkContainsTelescope.HasValue; }
        }

        [XmlIgnore]
        public bool VirtualPreparationMarginForVeneerSpecified {
            get { return ToothScanFileNameSpecified && VirtualPreparationMarginForVeneer != null && VirtualPreparationMarginForVeneer.Count > 0; }
        }

        [XmlIgnore]
        public bool VirtualPreparationMarginForCrownSpecified {
            get { return ToothScanFileNameSpecified && VirtualPreparationMarginForCrown != null && VirtualPreparationMarginForCrown.Count > 0; }
        }

        [XmlIgnore]
        public bool VirtualPreparationMarginForOrthoPlanVeneerSpecified {
            get { return ToothScanFileNameSpecified && VirtualPreparationMarginForOrthoPlanVeneer != null && VirtualPreparationMarginForOrthoPlanVeneer.Count > 0; }
        }

        [XmlIgnore]
        public bool VirtualPreparationMarginForOrthoPlanCrownSpecified {
            get { return ToothScanFileNameSpecified && VirtualPreparationMarginForOrthoPlanCrown != null && VirtualPreparationMarginForOrthoPlanCrown.Count > 0; }
        }

        [XmlIgnore]
        public bool VirtualPreparationAxisForVeneerSpecified {
            get { return ToothScanFileNameSpecified && !VirtualPreparationAxisForVeneer.isNaN_Or_Infinity && !VirtualPreparationAxisForVeneer.isZeroVector; }
        }

        [XmlIgnore]
        public bool VirtualPreparationAxisForCrownSpecified {
            get { return ToothScanFileNameSpecified && !VirtualPreparationAxisForCrown.isNaN_Or_Infinity && !VirtualPreparationAxisForCrown.isZeroVector; }
        }

        [XmlIgnore]
        public bool VirtualPreparationAxisForOrthoPlanVeneerSpecified {
            get { return ToothScanFileNameSpecified && !VirtualPreparationAxisForOrthoPlanVeneer.isNaN_Or_Infinity && !VirtualPreparationAxisForOrthoPlanVeneer.isZeroVector; }
        }

        [XmlIgnore]
        public bool VirtualPreparationAxisForOrthoPlanCrownSpecified {
            get { return ToothScanFileNameSpecified && !VirtualPreparationAxisForOrthoPlanCrown.isNaN_Or_Infinity && !VirtualPreparationAxisForOrthoPlanCrown.isZeroVector; }
        }

        [XmlIgnore]
        public bool OrthoToothModelFromScanDataMatrixSpecified {
            get { return !OrthoToothModelFromScanDataMatrix.isNaN_Or_Infinity && !OrthoToothModelFromScanDataMatrix.isZero; }
        }

        [XmlIgnore]
        public bool OrthoToothModelHasBeenMovedSpecified {
            get { return OrthoToothModelHasBeenMoved.HasValue; }
        }

        [XmlIgnore]
        public bool DebugToothInformationSpecified {
            get { return DebugToothInformation != null; }
        }
    }
}
