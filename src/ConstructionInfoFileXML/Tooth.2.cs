/*
 * Holds one tooth's record in a construction-info document as public fields that XmlSerializer
 * reads and writes. Paired bool properties decide which of those fields appear in the output. For
 * each optional member X there is an [XmlIgnore] property named XSpecified, which XmlSerializer
 * checks before writing X. Nearly all of these flags are computed from X itself, so an unset value
 * is marked by a sentinel: Vec3.NaN for points and axes, Matrix4.Zero or null for matrices, empty
 * or null lists, Double.NaN for doubles, and null for nullable flags and strings. Several flags
 * also check a second member, most often ToothScanFileName, so clearing that name removes every
 * scan-based margin and axis from the written file.
 */
using DentalBaseDotNet;
using ProjectFileXML;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ConstructionInfoFileXML
{
    /// <summary>
    /// Serializable marks the type for runtime serializers, but the XML layout comes from
    /// XmlSerializer's own rules. Public fields become elements unless marked XmlIgnore. A member
    /// with no XSpecified partner is written on every save, whatever it holds. That includes
    /// Number, ParametersUsed, ReconstructionType, ImplantType, CutbackPerformed and Center.
    /// </summary>
    [Serializable()]
    public class Tooth
    {
        #region Public class parameters
        /// <summary>
        /// Has no NumberSpecified partner, so it is always written, including the default 0.
        /// </summary>
        public int Number;

        /// <summary>
        /// Starts as an empty list and has no Specified partner, so an element for it is written
        /// even when no parameters were added.
        /// </summary>
        public List<Parameter> ParametersUsed = new List<Parameter>();

        /// <summary>
        /// Both enums from DentalData are written on every save. An instance that never sets them
        /// stores whichever enum member has the underlying value 0.
        /// </summary>
        public DentalData.ReconstructionType ReconstructionType;

        public DentalData.ImplantType ImplantType;

        /// <summary>
        /// Unlike almost every other flag in the class, this one is stored rather than computed. It
        /// starts false, so FreeformScanPerformed stays out of the output until a caller turns the
        /// flag on.
        /// </summary>
        [XmlIgnore]
        private Boolean _FreeformScanPerformedSpecified;

        /// <summary>
        /// This is the only settable Specified property here. It works as a plain switch: nothing
        /// in this class turns it on when FreeformScanPerformed changes, so setting the value alone
        /// does not make it appear in the XML.
        /// </summary>
        [XmlIgnore]
        public bool FreeformScanPerformedSpecified
        {
            get
            {
                return _FreeformScanPerformedSpecified;
            }
            set
            {
                _FreeformScanPerformedSpecified = value;
            }
        }
        /// <summary>
        /// Written only while FreeformScanPerformedSpecified is true. Once that flag is on, a false
        /// value is written as well.
        /// </summary>
        public Boolean FreeformScanPerformed;

        /// <summary>
        /// Has no Specified partner, so it is written on every save, false included.
        /// </summary>
        public Boolean CutbackPerformed;

        /// <summary>
        /// A nullable flag: null means "not stored". Both true and false are written once a value
        /// is assigned.
        /// </summary>
        public bool? IsConnectToMesialNeighbor;

        /// <summary>
        /// Equivalent to IsConnectToMesialNeighbor.HasValue, so an explicit false still produces an
        /// element.
        /// </summary>
        [XmlIgnore]
        public Boolean IsConnectToMesialNeighborSpecified
        {
            get
            {
                if (IsConnectToMesialNeighbor == null)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Follows the same null-means-absent rule as IsConnectToMesialNeighbor, with its own
        /// independent flag.
        /// </summary>
        public bool? IsConnectToMesialNeighborByGingivaOrSubstructureOrAppliance;

        [XmlIgnore]
        public Boolean IsConnectToMesialNeighborByGingivaOrSubstructureOrApplianceSpecified
        {
            get
            {
                if (IsConnectToMesialNeighborByGingivaOrSubstructureOrAppliance == null)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Requires both a non-empty ToothScanFileName and at least one margin point. For example,
        /// 120 points with ToothScanFileName set to "" give false, so the margin is dropped on
        /// write even though the list is filled.
        /// </summary>
        [XmlIgnore]
        public Boolean PreparationMarginSpecified
        {
            get
            {
                return ToothScanFileNameSpecified && (PreparationMargin != null && PreparationMargin.Count > 0);
            }
        }
        
        /// <summary>
        /// Initialised empty, so PreparationMarginSpecified is false for a new instance. The null
        /// check in the flag covers callers that assign null instead of clearing the list.
        /// </summary>
        public List<Vec3> PreparationMargin = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginSpecified
        {
            get
            {                
                // A list counts as present only when it is non-null and has at least one point.
                // The Margin* lists that follow use this same test and need no scan file name.
                return ((Margin != null) && (Margin.Count > 0));
            }
        }

        public List<Vec3> Margin = new List<Vec3>();

        /// <summary>
        /// Free-form string with no fixed set of values checked here.
        /// </summary>
        public string MarginBottomType;

        [XmlIgnore]
        public Boolean MarginBottomTypeSpecified
        {
            get
            {
                // A null, empty or whitespace-only value such as "  " leaves the element out.
                return (!String.IsNullOrWhiteSpace(MarginBottomType) && (MarginBottomType.Length > 0));
            }
        }

        [XmlIgnore]
        public Boolean MarginOverpressSpecified
        {
            get
            {
                // Same non-null, non-empty rule as Margin.
                return ((MarginOverpress != null) && (MarginOverpress.Count > 0));
            }
        }

        public List<Vec3> MarginOverpress = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginEmergenceProfileSpecified
        {
            get
            {
                return ((MarginEmergenceProfile != null) && (MarginEmergenceProfile.Count > 0));
            }
        }

        /// <summary>
        /// Stored next to MarginEmergenceProfileNotTransformed below. Each has its own flag, so
        /// either can be written without the other.
        /// </summary>
        public List<Vec3> MarginEmergenceProfile = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginEmergenceProfileNotTransformedSpecified
        {
            get
            {
                return ((MarginEmergenceProfileNotTransformed != null) && (MarginEmergenceProfileNotTransformed.Count > 0));
            }
        }

        public List<Vec3> MarginEmergenceProfileNotTransformed = new List<Vec3>();

        /// <summary>
        /// A nullable flag using the member name as declared. It is written only when assigned,
        /// whether the value is true or false.
        /// </summary>
        public bool? EmegenceProfileBorderIsBelowImplant;

        [XmlIgnore]
        public Boolean EmegenceProfileBorderIsBelowImplantSpecified
        {
            get
            {
                // Equivalent to HasValue on EmegenceProfileBorderIsBelowImplant.
                if (EmegenceProfileBorderIsBelowImplant == null)
                    return false;
                return true;
            }
        }

        [XmlIgnore]
        public Boolean MarginImplantGeometrySpecified
        {
            get
            {
                // Each Margin* list from here through MarginWaxupBottom is written only when it
                // holds at least one point. An empty list and a null list produce the same output.
                return ((MarginImplantGeometry != null) && (MarginImplantGeometry.Count > 0));
            }
        }

        public List<Vec3> MarginImplantGeometry = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginScrewOnImplantGeometrySpecified
        {
            get
            {
                return ((MarginScrewOnImplantGeometry != null) && (MarginScrewOnImplantGeometry.Count > 0));
            }
        }

        public List<Vec3> MarginScrewOnImplantGeometry = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginScrewOnTopSpecified
        {
            get
            {
                return ((MarginScrewOnTop != null) && (MarginScrewOnTop.Count > 0));
            }
        }

        public List<Vec3> MarginScrewOnTop = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginScrewAboveAngulatedBendSpecified
        {
            get
            {
                return ((MarginScrewAboveAngulatedBend != null) && (MarginScrewAboveAngulatedBend.Count > 0));
            }
        }

        public List<Vec3> MarginScrewAboveAngulatedBend = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginEndoCrownPostSpecified
        {
            get
            {
                return ((MarginEndoCrownPost != null) && (MarginEndoCrownPost.Count > 0));
            }
        }

        public List<Vec3> MarginEndoCrownPost = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginThimbleCrownSpecified
        {
            get
            {
                return ((MarginThimbleCrown != null) && (MarginThimbleCrown.Count > 0));
            }
        }

        public List<Vec3> MarginThimbleCrown = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginVirtualGingivaBottomSpecified
        {
            get
            {
                return ((MarginVirtualGingivaBottom != null) && (MarginVirtualGingivaBottom.Count > 0));
            }
        }

        public List<Vec3> MarginVirtualGingivaBottom = new List<Vec3>();

        [XmlIgnore]
        public Boolean MarginWaxupBottomSpecified
        {
            get
            {
                return ((MarginWaxupBottom != null) && (MarginWaxupBottom.Count > 0));
            }
        }

        public List<Vec3> MarginWaxupBottom = new List<Vec3>();

        /// <summary>
        /// A point, not a direction, so it defaults to Vec3.NaN to mean unset.
        /// </summary>
        public Vec3 ScrewChannelStart = Vec3.NaN;

        [XmlIgnore]
        public Boolean ScrewChannelStartSpecified
        {
            get
            {
                // Rejects only NaN or infinite coordinates, not the zero vector. A channel start
                // at the origin (0,0,0) is therefore written, whereas the Axis* flags further down
                // would drop it.
                return (!ScrewChannelStart.isNaN_Or_Infinity);
            }
        }

        /// <summary>
        /// Uses the same point rule as ScrewChannelStart: NaN or infinity means absent, and the
        /// origin is allowed.
        /// </summary>
        public Vec3 ScrewChannelStartAngulated = Vec3.NaN;

        [XmlIgnore]
        public Boolean ScrewChannelStartAngulatedSpecified
        {
            get
            {
                return (!ScrewChannelStartAngulated.isNaN_Or_Infinity);
            }
        }

        /// <summary>
        /// Uses the same point rule as ScrewChannelStart.
        /// </summary>
        public Vec3 ScrewChannelEnd = Vec3.NaN;

        [XmlIgnore]
        public Boolean ScrewChannelEndSpecified
        {
            get
            {
                return (!ScrewChannelEnd.isNaN_Or_Infinity);
            }
        }

        /// <summary>
        /// Any assigned integer, including 0 or a negative value, is written. Only null suppresses
        /// the element.
        /// </summary>
        public int? AngulatedScrewChannelType;

        [XmlIgnore]
        public bool AngulatedScrewChannelTypeSpecified
        {
            get
            {
                return AngulatedScrewChannelType != null;
            }
        }

        /// <summary>
        /// A direction that defaults to Vec3.NaN. Its flag below also depends on the scan file
        /// name.
        /// </summary>
        public Vec3 AxisInsertionScanInfo = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisInsertionScanInfoSpecified
        {
            get
            {
                // Three conditions must all hold: a non-empty ToothScanFileName, finite
                // components, and a non-zero vector. A valid axis is therefore still dropped when
                // the tooth has no scan file name.
                return ToothScanFileNameSpecified && (!AxisInsertionScanInfo.isNaN_Or_Infinity) && (!AxisInsertionScanInfo.isZeroVector);
            }
        }

        /// <summary>
        /// Unlike the other nullable flags in this class, only the value true reaches the output.
        /// </summary>
        public bool? AxisInsertionWasCheckedOrDefined;

        [XmlIgnore]
        public Boolean AxisInsertionWasCheckedOrDefinedSpecified
        {
            get
            {
                // Returns the value itself rather than HasValue. Null gives false, false gives
                // false, and true gives true. A stored false is therefore never written, and after
                // a read it looks the same as null.
                return (AxisInsertionWasCheckedOrDefined == null) ? false : (AxisInsertionWasCheckedOrDefined.Value);
            }
        }

        /// <summary>
        /// Rejects NaN, infinity and the zero vector. Every Axis* member with this name pattern
        /// uses that rule unless a comment says otherwise.
        /// </summary>
        public Vec3 AxisImplantAsymetric = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisImplantAsymetricSpecified
        {
            get
            {
                return (!AxisImplantAsymetric.isNaN_Or_Infinity) && (!AxisImplantAsymetric.isZeroVector);
            }
        }

        /// <summary>
        /// Nullable double. It needs both a value and a positive sign to be written.
        /// </summary>
        public double? AxisScrewAngulation;

        [XmlIgnore]
        public Boolean AxisScrewAngulationSpecified
        {
            get
            {
                // Must be non-null and strictly greater than zero. For example, 15.0 is written
                // while 0.0 and -3.0 are left out. NaN also fails the comparison and is left out.
                return ((AxisScrewAngulation != null) && (AxisScrewAngulation.Value > 0));
            }
        }

        /// <summary>
        /// Nullable matrix. Null, a matrix with a NaN or infinite entry, and the all-zero matrix
        /// all count as absent.
        /// </summary>
        public Matrix4? MatrixImplantGeometry;

        [XmlIgnore]
        public bool MatrixImplantGeometrySpecified
        {
            get
            {
                // The identity matrix passes this test and is written, unlike the ZRotationMatrix*
                // members, which treat identity as unset.
                if (MatrixImplantGeometry != null)
                    return (!MatrixImplantGeometry.Value.isNaN_Or_Infinity && !MatrixImplantGeometry.Value.isZero);
                else
                    return false;
            }
        }

        /// <summary>
        /// Paired with MatrixImplantGeometry by name only; this flag does not look at the matrix.
        /// </summary>
        public string MatrixImplantGeometryTargetOutputConstructionFile;

        [XmlIgnore]
        public bool MatrixImplantGeometryTargetOutputConstructionFileSpecified
        {
            get
            {
                // Null, empty and whitespace-only names are all left out.
                return !string.IsNullOrWhiteSpace(MatrixImplantGeometryTargetOutputConstructionFile);
            }
        }

        /// <summary>
        /// A nested object written as a child element whenever it is non-null. Which of its own
        /// members appear is decided by that type's rules.
        /// </summary>
        public SurgicalGuideConfigurationInformation SurgicalGuideConfigurationInformation;

        [XmlIgnore]
        public bool SurgicalGuideConfigurationInformationSpecified
        {
            get
            {
                return (SurgicalGuideConfigurationInformation != null);
            }
        }

        /// <summary>
        /// Defaults to Vec3.NaN, so a new instance writes no axis until a finite, non-zero
        /// direction is stored.
        /// </summary>
        public Vec3 Axis = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisSpecified
        {
            get
            {
                // NaN, infinite and zero-length vectors are all treated as unset. For example,
                // (0,0,0) is omitted and (0,0,1) is written.
                return (!Axis.isNaN_Or_Infinity) && (!Axis.isZeroVector);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisOcclusalOfToothModel = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisOcclusalOfToothModelSpecified
        {
            get
            {
                return (!AxisOcclusalOfToothModel.isNaN_Or_Infinity) && (!AxisOcclusalOfToothModel.isZeroVector);
            }
        }

        public Vec3 AxisMesial = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisMesialSpecified
        {
            get
            {
                return (!AxisMesial.isNaN_Or_Infinity) && (!AxisMesial.isZeroVector);
            }
        }

        public Vec3 AxisBuccal = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisBuccalSpecified
        {
            get
            {
                return (!AxisBuccal.isNaN_Or_Infinity) && (!AxisBuccal.isZeroVector);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisTelescope = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisTelescopeSpecified
        {
            get
            {
                return (!AxisTelescope.isNaN_Or_Infinity) && (!AxisTelescope.isZeroVector);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis. AxisScrewAngulation above is a separate
        /// nullable double with its own positive-only rule.
        /// </summary>
        public Vec3 AxisScrew = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisScrewSpecified
        {
            get
            {
                return (!AxisScrew.isNaN_Or_Infinity) && (!AxisScrew.isZeroVector);
            }
        }

        public Vec3 AxisScrewInPartAboveAbutment = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisScrewInPartAboveAbutmentSpecified
        {
            get
            {
                return (!AxisScrewInPartAboveAbutment.isNaN_Or_Infinity) && (!AxisScrewInPartAboveAbutment.isZeroVector);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisBiteSplintTop = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisBiteSplintTopSpecified
        {
            get
            {
                return (!AxisBiteSplintTop.isNaN_Or_Infinity) && (!AxisBiteSplintTop.isZeroVector);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisSurgicalGuide = Vec3.NaN;

        [XmlIgnore]
        public bool AxisSurgicalGuideSpecified
        {
            get
            {
                return (!AxisSurgicalGuide.isNaN_Or_Infinity) && !AxisSurgicalGuide.isZeroVector;
            }
        }

        public Vec3 AxisEndoCrownPost = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisEndoCrownPostSpecified
        {
            get
            {
                return (!AxisEndoCrownPost.isNaN_Or_Infinity) && (!AxisEndoCrownPost.isZeroVector);
            }
        }

        public Vec3 AxisThimbleCrownBottom = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisThimbleCrownBottomSpecified
        {
            get
            {
                return (!AxisThimbleCrownBottom.isNaN_Or_Infinity) && (!AxisThimbleCrownBottom.isZeroVector);
            }
        }

        /// <summary>
        /// A scalar angle that uses Double.NaN as its unset marker.
        /// </summary>
        public double AngleAbutmentTopToAxisImplant = Double.NaN;

        [XmlIgnore]
        public bool AngleAbutmentTopToAxisImplantSpecified
        {
            get
            {
                // Checks only for NaN. A value of 0 or an infinite value is still written.
                return !Double.IsNaN(AngleAbutmentTopToAxisImplant);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisImplant = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisImplantSpecified
        {
            get
            {
                return (!AxisImplant.isNaN_Or_Infinity) && (!AxisImplant.isZeroVector);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisAbutmentTop = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisAbutmentTopSpecified
        {
            get
            {
                return (!AxisAbutmentTop.isNaN_Or_Infinity) && (!AxisAbutmentTop.isZeroVector);
            }
        }

        public Vec3 AxisWaxupBottom = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisWaxupBottomSpecified
        {
            get
            {
                return (!AxisWaxupBottom.isNaN_Or_Infinity) && (!AxisWaxupBottom.isZeroVector);
            }
        }

        public Vec3 AxisVirtualGingivaBottom = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisVirtualGingivaBottomSpecified
        {
            get
            {
                return (!AxisVirtualGingivaBottom.isNaN_Or_Infinity) && (!AxisVirtualGingivaBottom.isZeroVector);
            }
        }

        /// <summary>
        /// A point rather than a direction, so its flag does not reject the zero vector.
        /// </summary>
        public Vec3 ImplantReferencePointForAbutmentLimits = Vec3.NaN;

        [XmlIgnore]
        public Boolean ImplantReferencePointForAbutmentLimitsSpecified
        {
            get
            {
                // Only NaN or infinite coordinates suppress the element, so a reference point at
                // the origin is written.
                return !ImplantReferencePointForAbutmentLimits.isNaN_Or_Infinity;
            }
        }

        /// <summary>
        /// Has its own flag using the same point rule, independent of
        /// ImplantReferencePointForAbutmentLimits.
        /// </summary>
        public Vec3 ImplantReferencePointForAbutmentLimitsNotTransformed = Vec3.NaN;

        [XmlIgnore]
        public Boolean ImplantReferencePointForAbutmentLimitsNotTransformedSpecified
        {
            get
            {
                return !ImplantReferencePointForAbutmentLimitsNotTransformed.isNaN_Or_Infinity;
            }
        }

        /// <summary>
        /// A point that uses the point rule: finite coordinates are written even when all are zero.
        /// </summary>
        public Vec3 ScrewCenter = Vec3.NaN;

        [XmlIgnore]
        public Boolean ScrewCenterSpecified
        {
            get
            {
                return (!ScrewCenter.isNaN_Or_Infinity);
            }
        }

        /// <summary>
        /// A scalar diameter that uses Double.NaN as its unset marker.
        /// </summary>
        public double ScrewDiameter = Double.NaN;

        [XmlIgnore]
        public Boolean ScrewDiameterSpecified
        {
            get
            {
                // Checks only for NaN. A diameter of 0, a negative value or infinity is still
                // written.
                return (!Double.IsNaN(ScrewDiameter));
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisOverpress = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisOverpressSpecified
        {
            get
            {
                return (!AxisOverpress.isNaN_Or_Infinity) && (!AxisOverpress.isZeroVector);
            }
        }

        public Vec3 AxisOverpressScrewChannel = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisOverpressScrewChannelSpecified
        {
            get
            {
                return (!AxisOverpressScrewChannel.isNaN_Or_Infinity) && (!AxisOverpressScrewChannel.isZeroVector);
            }
        }

        /// <summary>
        /// Uses the same point rule as ScrewCenter.
        /// </summary>
        public Vec3 ScrewCenterOverpress = Vec3.NaN;

        [XmlIgnore]
        public Boolean ScrewCenterOverpressSpecified
        {
            get
            {
                return (!ScrewCenterOverpress.isNaN_Or_Infinity);
            }
        }
        
        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisReferenceCoordinateSystemImplant = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisReferenceCoordinateSystemImplantSpecified
        {
            get
            {
                return (!AxisReferenceCoordinateSystemImplant.isNaN_Or_Infinity) && (!AxisReferenceCoordinateSystemImplant.isZeroVector);
            }
        }

        public Vec3 AxisReferenceCoordinateSystemImplantOrientation = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisReferenceCoordinateSystemImplantOrientationSpecified
        {
            get
            {
                return (!AxisReferenceCoordinateSystemImplantOrientation.isNaN_Or_Infinity) && (!AxisReferenceCoordinateSystemImplantOrientation.isZeroVector);
            }
        }

        /// <summary>
        /// Named as a point, but its flag below uses the direction rule.
        /// </summary>
        public Vec3 ImplantReferenceCoordinateSystemPoint = Vec3.NaN;

        [XmlIgnore]
        public Boolean ImplantReferenceCoordinateSystemPointSpecified
        {
            get
            {
                // Also rejects the zero vector, unlike ScrewCenter and the other point members. A
                // reference point stored at exactly (0,0,0) is therefore left out of the file.
                return (!ImplantReferenceCoordinateSystemPoint.isNaN_Or_Infinity) && (!ImplantReferenceCoordinateSystemPoint.isZeroVector);
            }
        }

        /// <summary>
        /// Has no Specified partner, so it is written on every save, even while it still holds
        /// Vec3.NaN.
        /// </summary>
        public Vec3 Center = Vec3.NaN;

        /// <summary>
        /// Nullable matrix with the same absent rules as MatrixImplantGeometry.
        /// </summary>
        public Matrix4? MatrixPreform;

        [XmlIgnore]
        public Boolean MatrixPreformSpecified
        {
            get
            {
                // Null, a NaN or infinite entry, or all zeros means absent. Identity is written.
                if (MatrixPreform != null)
                    return (!MatrixPreform.Value.isNaN_Or_Infinity) && (!MatrixPreform.Value.isZero);
                else
                    return false;
            }
        }

        /// <summary>
        /// A nullable flag whose output also depends on MatrixPreform.
        /// </summary>
        public Boolean? PreformMinThicknessViolationOccured;

        [XmlIgnore]
        public Boolean PreformMinThicknessViolationOccuredSpecified
        {
            get
            {
                // Written only when MatrixPreform is specified and the value is true. For example,
                // true with MatrixPreform still null is omitted, and false with a valid preform
                // matrix is omitted too.
                return (MatrixPreformSpecified) && (PreformMinThicknessViolationOccured != null) && PreformMinThicknessViolationOccured.Value;
            }
        }


        
        /// <summary>
        /// A file name string checked only against null and "".
        /// </summary>
        public string FilenameImplantGeometry;

        [XmlIgnore]
        public Boolean FilenameImplantGeometrySpecified
        {
            get
            {
                // A whitespace-only name such as " " passes this check and is written, unlike
                // fields tested with IsNullOrWhiteSpace.
                return ((FilenameImplantGeometry != null) && (FilenameImplantGeometry != ""));
            }
        }

        /// <summary>
        /// Omitted when null or empty; whitespace is kept.
        /// </summary>
        public string ImplantGeometryFileHashSHA;

        [XmlIgnore]
        public Boolean ImplantGeometryFileHashSHASpecified
        {
            get
            {
                // Tests only null or "", so whitespace-only text is still written.
                return (!string.IsNullOrEmpty(ImplantGeometryFileHashSHA));
            }
        }

        public string ImplantLibraryEntryDescriptor;

        [XmlIgnore]
        public Boolean ImplantLibraryEntryDescriptorSpecified
        {
            get
            {
                // Uses the same null-or-"" rule as FilenameImplantGeometry.
                return ((ImplantLibraryEntryDescriptor != null) && (ImplantLibraryEntryDescriptor != ""));
            }
        }

        public string ImplantLibraryEntryDisplayInformation;

        [XmlIgnore]
        public Boolean ImplantLibraryEntryDisplayInformationSpecified
        {
            get
            {
                // Uses the same null-or-"" rule as FilenameImplantGeometry.
                return ((ImplantLibraryEntryDisplayInformation != null) && (ImplantLibraryEntryDisplayInformation != ""));
            }
        }

        /// <summary>
        /// Nullable integer. Any assigned value, including 0, is written.
        /// </summary>
        public int? ImplantOEMSpecificPlatformType;

        [XmlIgnore]
        public bool ImplantOEMSpecificPlatformTypeSpecified
        {
            get
            {
                return ImplantOEMSpecificPlatformType != null;
            }
        }

        /// <summary>
        /// Nullable integer with the same rule as ImplantOEMSpecificPlatformType.
        /// </summary>
        public int? ImplantOEMSpecificAngulatedScrewChannelType;

        [XmlIgnore]
        public bool ImplantOEMSpecificAngulatedScrewChannelTypeSpecified
        {
            get
            {
                return ImplantOEMSpecificAngulatedScrewChannelType != null;
            }
        }

        /// <summary>
        /// Left out when null, empty or whitespace-only.
        /// </summary>
        public string ImplantCreateScrewChannelWithExternalToolName;

        [XmlIgnore]
        public bool ImplantCreateScrewChannelWithExternalToolNameSpecified
        {
            get
            {
                return (!String.IsNullOrWhiteSpace(ImplantCreateScrewChannelWithExternalToolName));
            }
        }

        /// <summary>
        /// Uses the same whitespace rule as ImplantCreateScrewChannelWithExternalToolName, checked
        /// independently.
        /// </summary>
        public string ImplantCreateScrewChannelWithExternalToolParams;

        [XmlIgnore]
        public bool ImplantCreateScrewChannelWithExternalToolParamsSpecified
        {
            get
            {
                return (!String.IsNullOrWhiteSpace(ImplantCreateScrewChannelWithExternalToolParams));
            }
        }

        /// <summary>
        /// Nullable flag written whenever assigned. Its value also controls
        /// ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords below.
        /// </summary>
        public bool? ImplantLibraryEntryWithInterface;

        [XmlIgnore]
        public Boolean ImplantLibraryEntryWithInterfaceSpecified
        {
            get
            {
                return ImplantLibraryEntryWithInterface != null;
            }
        }

        public bool? ImplantLibraryEntryWithPremillAbutmentCollider;

        [XmlIgnore]
        public Boolean ImplantLibraryEntryWithPremillAbutmentColliderSpecified
        {
            get
            {
                return ImplantLibraryEntryWithPremillAbutmentCollider != null;
            }
        }

        /// <summary>
        /// Keyword text whose output also depends on ImplantLibraryEntryWithInterface.
        /// </summary>
        public string ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords;

        [XmlIgnore]
        public Boolean ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywordsSpecified
        {
            get
            {
                // All three conditions must hold. The keywords must be non-empty,
                // ImplantLibraryEntryWithInterface must be assigned, and its value must be false.
                // For example, non-empty keywords with ImplantLibraryEntryWithInterface null or
                // true are left out.
                return !string.IsNullOrEmpty(ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords)
                    && (ImplantLibraryEntryWithInterface != null)
                    && (!ImplantLibraryEntryWithInterface.Value);
            }
        }

        /// <summary>
        /// Nullable flag of which only true reaches the output.
        /// </summary>
        public bool? ImplantLibraryEntryHasAbutmentMinThickness;

        [XmlIgnore]
        public Boolean ImplantLibraryEntryHasAbutmentMinThicknessSpecified
        {
            get
            {
                // Null and false both give false, so the element appears only when the value is
                // true.
                return (ImplantLibraryEntryHasAbutmentMinThickness != null) && (ImplantLibraryEntryHasAbutmentMinThickness.Value);
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only identifiers are left out.
        /// </summary>
        public string ImplantLibraryImplantCompatibilityID;

        [XmlIgnore]
        public bool ImplantLibraryImplantCompatibilityIDSpecified
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ImplantLibraryImplantCompatibilityID);
            }
        }

        /// <summary>
        /// Uses the same whitespace rule as ImplantLibraryImplantCompatibilityID.
        /// </summary>
        public string ImplantLibraryImplantID;

        [XmlIgnore]
        public bool ImplantLibraryImplantIDSpecified
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ImplantLibraryImplantID);
            }
        }

        /// <summary>
        /// Opaque signature text, not interpreted here. It is written when non-empty.
        /// </summary>
        public string ImplantLibraryValidInfoSignature;

        [XmlIgnore]
        public Boolean ImplantLibraryValidInfoSignatureSpecified
        {
            get
            {
                // The V2 to V6 fields below use the same IsNullOrEmpty test. Each is checked on
                // its own, so any subset of them can appear.
                return (!String.IsNullOrEmpty(ImplantLibraryValidInfoSignature));
            }
        }

        public string ImplantLibraryValidInfoSignatureV2;

        [XmlIgnore]
        public Boolean ImplantLibraryValidInfoSignatureV2Specified
        {
            get
            {
                return (!String.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV2));
            }
        }

        public string ImplantLibraryValidInfoSignatureV3;

        [XmlIgnore]
        public Boolean ImplantLibraryValidInfoSignatureV3Specified
        {
            get
            {
                return (!String.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV3));
            }
        }

        public string ImplantLibraryValidInfoSignatureV4;

        [XmlIgnore]
        public Boolean ImplantLibraryValidInfoSignatureV4Specified
        {
            get
            {
                return (!String.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV4));
            }
        }

        public string ImplantLibraryValidInfoSignatureV5;

        [XmlIgnore]
        public Boolean ImplantLibraryValidInfoSignatureV5Specified
        {
            get
            {
                return (!String.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV5));
            }
        }

        public string ImplantLibraryValidInfoSignatureV6;

        [XmlIgnore]
        public Boolean ImplantLibraryValidInfoSignatureV6Specified
        {
            get
            {
                return (!String.IsNullOrEmpty(ImplantLibraryValidInfoSignatureV6));
            }
        }

        /// <summary>
        /// Written when non-empty. Its content is not checked here.
        /// </summary>
        public string ImplantLibrarySupplierVersion;

        [XmlIgnore]
        public Boolean ImplantLibrarySupplierVersionSpecified
        {
            get
            {
                return (!String.IsNullOrEmpty(ImplantLibrarySupplierVersion));
            }
        }

        /// <summary>
        /// Kept as a plain string, so no date parsing or format check happens on write.
        /// </summary>
        public string ImplantLibrarySignatureDate;

        [XmlIgnore]
        public Boolean ImplantLibrarySignatureDateSpecified
        {
            get
            {
                return (!String.IsNullOrEmpty(ImplantLibrarySignatureDate));
            }
        }

        /// <summary>
        /// Uses the same null-or-"" rule as FilenameImplantGeometry, so whitespace-only names are
        /// still written.
        /// </summary>
        public string FilenamePreform;

        [XmlIgnore]
        public Boolean FilenamePreformSpecified
        {
            get
            {
                return ((FilenamePreform != null) && (FilenamePreform != ""));
            }
        }

        /// <summary>
        /// Written when non-empty.
        /// </summary>
        public string PreformFileHashSHA;

        [XmlIgnore]
        public Boolean PreformFileHashSHASpecified
        {
            get
            {
                return (!String.IsNullOrEmpty(PreformFileHashSHA));
            }
        }

        /// <summary>
        /// Only null suppresses this element.
        /// </summary>
        public string SuggestedStrategy;

        [XmlIgnore]
        public Boolean SuggestedStrategySpecified
        {
            get
            {
                // An empty string passes this check and is written as an empty element.
                return (SuggestedStrategy != null);
            }
        }

        /// <summary>
        /// A plain double whose default of 0.0 counts as unset.
        /// </summary>
        public double ScaleFactorPreform;

        [XmlIgnore]
        public Boolean ScaleFactorPreformSpecified
        {
            get
            {
                // Must be strictly positive and finite. For example, 1.05 is written, while the
                // default 0.0, -1.0 or infinity are left out. NaN fails the > 0 test, so it is
                // left out as well.
                return (ScaleFactorPreform > 0.0) && !(Double.IsInfinity(ScaleFactorPreform));
            }
        }

        /// <summary>
        /// Only null suppresses this element; an empty string is written.
        /// </summary>
        public string ToothLibraryName;

        [XmlIgnore]
        public Boolean ToothLibraryNameSpecified
        {
            get
            {
                return (ToothLibraryName != null);
            }
        }

        /// <summary>
        /// A plain int where 0 counts as unset.
        /// </summary>
        public int ToothLibraryToothNumber;

        [XmlIgnore]
        public Boolean ToothLibraryToothNumberSpecified
        {
            get
            {
                // Any non-zero value, including a negative one, is written.
                return (ToothLibraryToothNumber != 0);
            }
        }

        /// <summary>
        /// Only null suppresses this element. The same null-only test is used by the hash, cut-back
        /// and thimble-crown name fields below.
        /// </summary>
        public string ToothModelFilename;

        [XmlIgnore]
        public Boolean ToothModelFilenameSpecified
        {
            get
            {
                return (ToothModelFilename != null);
            }
        }

        public string ToothModelFilenameHashSHA;

        [XmlIgnore]
        public Boolean ToothModelFilenameHashSHASpecified
        {
            get
            {
                return (ToothModelFilenameHashSHA != null);
            }
        }

        /// <summary>
        /// Nullable matrix with the same absent rules as MatrixPreform.
        /// </summary>
        public Matrix4? ToothModelMatrix;

        [XmlIgnore]
        public Boolean ToothModelMatrixSpecified
        {
            get
            {
                if (ToothModelMatrix != null)
                    return (!ToothModelMatrix.Value.isNaN_Or_Infinity) && (!ToothModelMatrix.Value.isZero);
                else
                    return false;
            }
        }

        /// <summary>
        /// Uses the same null-only rule as ToothModelFilename.
        /// </summary>
        public string CutBackToothModelFilename;

        [XmlIgnore]
        public Boolean CutBackToothModelFilenameSpecified
        {
            get
            {
                return (CutBackToothModelFilename != null);
            }
        }

        public string CutBackToothLibraryName;

        [XmlIgnore]
        public Boolean CutBackToothLibraryNameSpecified
        {
            get
            {
                return (CutBackToothLibraryName != null);
            }
        }

        public string CutBackToothModelFilenameHashSHA;

        [XmlIgnore]
        public Boolean CutBackToothModelFilenameHashSHASpecified
        {
            get
            {
                return (CutBackToothModelFilenameHashSHA != null);
            }
        }

        /// <summary>
        /// Nullable matrix. Null, a NaN or infinite entry, or all zeros means absent.
        /// </summary>
        public Matrix4? CutBackToothModelMatrix;

        [XmlIgnore]
        public Boolean CutBackToothModelMatrixSpecified
        {
            get
            {
                if (CutBackToothModelMatrix != null)
                    return (!CutBackToothModelMatrix.Value.isNaN_Or_Infinity) && (!CutBackToothModelMatrix.Value.isZero);
                else
                    return false;
            }
        }

        /// <summary>
        /// Uses the same null-only rule as ToothModelFilename.
        /// </summary>
        public string ThimbleCrownToothModelFilename;

        [XmlIgnore]
        public Boolean ThimbleCrownToothModelFilenameSpecified
        {
            get
            {
                return (ThimbleCrownToothModelFilename != null);
            }
        }

        public string ThimbleCrownToothLibraryName;

        [XmlIgnore]
        public Boolean ThimbleCrownToothLibraryNameSpecified
        {
            get
            {
                return (ThimbleCrownToothLibraryName != null);
            }
        }

        public string ThimbleCrownToothModelFilenameHashSHA;

        [XmlIgnore]
        public Boolean ThimbleCrownToothModelFilenameHashSHASpecified
        {
            get
            {
                return (ThimbleCrownToothModelFilenameHashSHA != null);
            }
        }

        /// <summary>
        /// Nullable matrix with the same absent rules as CutBackToothModelMatrix.
        /// </summary>
        public Matrix4? ThimbleCrownToothModelMatrix;

        [XmlIgnore]
        public Boolean ThimbleCrownToothModelMatrixSpecified
        {
            get
            {
                if (ThimbleCrownToothModelMatrix != null)
                    return (!ThimbleCrownToothModelMatrix.Value.isNaN_Or_Infinity) && (!ThimbleCrownToothModelMatrix.Value.isZero);
                else
                    return false;
            }
        }

        /// <summary>
        /// Nullable flag written whenever assigned, false included.
        /// </summary>
        public bool? ThimbleCrownPresent;

        [XmlIgnore]
        public Boolean ThimbleCrownPresentSpecified
        {
            get
            {
                return ThimbleCrownPresent != null;
            }
        }

        /// <summary>
        /// Only null suppresses this element.
        /// </summary>
        public string PreformIdentifier;

        [XmlIgnore]
        public Boolean PreformIdentifierSpecified
        {
            get
            {
                return (PreformIdentifier != null);
            }
        }

        /// <summary>
        /// Nullable point, so both null and NaN can mean unset.
        /// </summary>
        public Vec3? ToothSegmentationClickPoint;

        [XmlIgnore]
        public Boolean ToothSegmentationClickPointSpecified
        {
            get
            {
                // Null, or a point with NaN or infinite coordinates, is left out. A click point at
                // the origin is written.
                if (ToothSegmentationClickPoint != null)
                    return (!ToothSegmentationClickPoint.Value.isNaN_Or_Infinity);
                else
                    return false;
            }
        }

        /// <summary>
        /// A non-nullable matrix that uses Matrix4.Zero as its unset value.
        /// </summary>
        public Matrix4 ZRotationMatrix = Matrix4.Zero;

        [XmlIgnore]
        public Boolean ZRotationMatrixSpecified
        {
            get
            {
                // Identity is treated like unset, as are zero and NaN or infinite entries. Storing
                // Matrix4.Identity therefore writes nothing. Because XmlSerializer builds the
                // object with the parameterless constructor, reading the file back yields the
                // initializer value Matrix4.Zero rather than Identity.
                return (!ZRotationMatrix.isZero) && (!ZRotationMatrix.isNaN_Or_Infinity) && (ZRotationMatrix != Matrix4.Identity);
            }
        }

        /// <summary>
        /// Uses the same zero, NaN and identity rules as ZRotationMatrix.
        /// </summary>
        public Matrix4 ZRotationMatrixAbutment = Matrix4.Zero;

        [XmlIgnore]
        public Boolean ZRotationMatrixAbutmentSpecified
        {
            get
            {
                return (!ZRotationMatrixAbutment.isZero) && (!ZRotationMatrixAbutment.isNaN_Or_Infinity) && (ZRotationMatrixAbutment != Matrix4.Identity);
            }
        }

        /// <summary>
        /// Uses the same zero, NaN and identity rules as ZRotationMatrix.
        /// </summary>
        public Matrix4 ZRotationMatrixOverpress = Matrix4.Zero;

        [XmlIgnore]
        public Boolean ZRotationMatrixOverpressSpecified
        {
            get
            {
                return (!ZRotationMatrixOverpress.isZero) && (!ZRotationMatrixOverpress.isNaN_Or_Infinity) && (ZRotationMatrixOverpress != Matrix4.Identity);
            }
        }

        /// <summary>
        /// Uses the same zero, NaN and identity rules as ZRotationMatrix.
        /// </summary>
        public Matrix4 ZRotationMatrixDentureBase = Matrix4.Zero;

        [XmlIgnore]
        public Boolean ZRotationMatrixDentureBaseSpecified
        {
            get
            {
                return (!ZRotationMatrixDentureBase.isZero) && (!ZRotationMatrixDentureBase.isNaN_Or_Infinity) && (ZRotationMatrixDentureBase != Matrix4.Identity);
            }
        }

        /// <summary>
        /// Defaults to Matrix4.Zero like the rotation matrices.
        /// </summary>
        public Matrix4 MatrixAttachment = Matrix4.Zero;

        [XmlIgnore]
        public Boolean MatrixAttachmentSpecified
        {
            get
            {
                // Identity is written here, unlike the ZRotationMatrix* flags. Only all-zero and
                // NaN or infinite matrices are left out.
                return (!MatrixAttachment.isNaN_Or_Infinity) && (!MatrixAttachment.isZero);
            }
        }

        /// <summary>
        /// Only null suppresses this element.
        /// </summary>
        public string FileNameAttachment;

        [XmlIgnore]
        public Boolean FileNameAttachmentSpecified
        {
            get
            {
                return (FileNameAttachment != null);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisAttachment = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisAttachmentSpecified
        {
            get
            {
                return (!AxisAttachment.isNaN_Or_Infinity) && (!AxisAttachment.isZeroVector);
            }
        }

        /// <summary>
        /// Nullable flag written whenever assigned.
        /// </summary>
        public bool? HasVirtualGingivaDesign;

        [XmlIgnore]
        public Boolean HasVirtualGingivaDesignSpecified
        {
            get
            {
                return (HasVirtualGingivaDesign != null);
            }
        }

        /// <summary>
        /// Written when non-empty.
        /// </summary>
        public string ToothColor;

        [XmlIgnore]
        public Boolean ToothColorSpecified
        {
            get
            {
                return (!string.IsNullOrEmpty(ToothColor));
            }
        }

        /// <summary>
        /// Written when non-empty. Checked independently of ToothColor.
        /// </summary>
        public string ToothColorSelectionInCAD;

        [XmlIgnore]
        public Boolean ToothColorSelectionInCADSpecified
        {
            get
            {
                return (!string.IsNullOrEmpty(ToothColorSelectionInCAD));
            }
        }

        /// <summary>
        /// Nested color object written as a child element whenever it is set.
        /// </summary>
        public SmileDesignColorDefinition ToothColorSmileDesign;

        [XmlIgnore]
        public Boolean ToothColorSmileDesignSpecified
        {
            get
            {
                // The "is null" pattern tests the reference directly and ignores any overloaded
                // equality operator on the type.
                return !(ToothColorSmileDesign is null);
            }
        }

        /// <summary>
        /// The scan file name that several other flags depend on.
        /// </summary>
        public string ToothScanFileName;

        [XmlIgnore]
        public Boolean ToothScanFileNameSpecified
        {
            get
            {
                // An empty or null name makes this false. That also suppresses PreparationMargin,
                // AxisInsertionScanInfo and all eight VirtualPreparation* members, whatever they
                // hold.
                return (!string.IsNullOrEmpty(ToothScanFileName));
            }
        }

        /// <summary>
        /// Nested object written whenever non-null.
        /// </summary>
        public ScanImplantReference ExternallyMeasuredImplantReference;

        [XmlIgnore]
        public Boolean ExternallyMeasuredImplantReferenceSpecified
        {
            get
            {
                return (ExternallyMeasuredImplantReference != null);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisModelStump = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisModelStumpSpecified
        {
            get
            {
                return (!AxisModelStump.isNaN_Or_Infinity) && (!AxisModelStump.isZeroVector);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisProstheticBasePocket = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisProstheticBasePocketSpecified
        {
            get
            {
                return (!AxisProstheticBasePocket.isNaN_Or_Infinity) && (!AxisProstheticBasePocket.isZeroVector);
            }
        }

        /// <summary>
        /// Follows the same direction rule as Axis.
        /// </summary>
        public Vec3 AxisProstheticBase = Vec3.NaN;

        [XmlIgnore]
        public Boolean AxisProstheticBaseSpecified
        {
            get
            {
                return (!AxisProstheticBase.isNaN_Or_Infinity) && (!AxisProstheticBase.isZeroVector);
            }
        }

        /// <summary>
        /// Point list written only when it holds at least one point.
        /// </summary>
        public List<Vec3> ProstheticBasePocketMargin = new List<Vec3>();

        [XmlIgnore]
        public Boolean ProstheticBasePocketMarginSpecified
        {
            get
            {

                return ((ProstheticBasePocketMargin != null) && (ProstheticBasePocketMargin.Count > 0));
            }
        }

        /// <summary>
        /// Uses the same non-empty list rule as ProstheticBasePocketMargin.
        /// </summary>
        public List<Vec3> ProstheticBaseOversizeMargin = new List<Vec3>();

        [XmlIgnore]
        public Boolean ProstheticBaseOversizeMarginSpecified
        {
            get
            {

                return ((ProstheticBaseOversizeMargin != null) && (ProstheticBaseOversizeMargin.Count > 0));
            }
        }
        /// <summary>
        /// Unlike the Vec3 lists, this one has no initializer and stays null. Callers must assign a
        /// list before adding tooth numbers.
        /// </summary>
        public List<int> ProstheticBasePocketMarginBridgeToothNumbers;

        [XmlIgnore]
        public Boolean ProstheticBasePocketMarginBridgeToothNumbersSpecified
        {
            get
            {

                // Null and empty are both treated as absent, so the default null writes nothing.
                return ((ProstheticBasePocketMarginBridgeToothNumbers != null) && (ProstheticBasePocketMarginBridgeToothNumbers.Count > 0));
            }
        }

        /// <summary>
        /// Uses the same non-empty list rule as the other margins.
        /// </summary>
        public List<Vec3> ProstheticBaseMargin = new List<Vec3>();

        [XmlIgnore]
        public Boolean ProstheticBaseMarginSpecified
        {
            get
            {
                return ((ProstheticBaseMargin != null) && (ProstheticBaseMargin.Count > 0));
            }
        }

        /// <summary>
        /// Uses the same non-empty list rule as the other margins.
        /// </summary>
        public List<Vec3> ProstheticToothBottomMargin = new List<Vec3>();

        [XmlIgnore]
        public Boolean ProstheticToothBottomMarginSpecified
        {
            get
            {

                return ((ProstheticToothBottomMargin != null) && (ProstheticToothBottomMargin.Count > 0));
            }
        }

        /// <summary>
        /// Defaults to Matrix4.Zero.
        /// </summary>
        public Matrix4 ProstheticToothBlankHolderAlignmentMatrix = Matrix4.Zero;

        [XmlIgnore]
        public Boolean ProstheticToothBlankHolderAlignmentMatrixSpecified
        {
            get
            {
                // Like the ZRotationMatrix* flags, this treats Identity as unset, so an identity
                // alignment is not written and reads back as Matrix4.Zero.
                return (!ProstheticToothBlankHolderAlignmentMatrix.isZero) && (!ProstheticToothBlankHolderAlignmentMatrix.isNaN_Or_Infinity) && (ProstheticToothBlankHolderAlignmentMatrix != Matrix4.Identity);
            }
        }

        /// <summary>
        /// Only null suppresses this element; an empty string is written.
        /// </summary>
        public string ProstheticToothSetIdentifier;

        [XmlIgnore]
        public Boolean ProstheticToothSetIdentifierSpecified
        {
            get
            {
                return ProstheticToothSetIdentifier != null;
            }
        }

        /// <summary>
        /// Only null suppresses this element.
        /// </summary>
        public string ProstheticToothSetNameForDisplay;

        [XmlIgnore]
        public Boolean ProstheticToothSetNameForDisplaySpecified
        {
            get
            {
                return ProstheticToothSetNameForDisplay != null;
            }
        }

        /// <summary>
        /// Only null suppresses this element.
        /// </summary>
        public string ProstheticToothModelFilename;

        [XmlIgnore]
        public Boolean ProstheticToothModelFilenameSpecified
        {
            get
            {
                return ProstheticToothModelFilename != null;
            }
        }

        /// <summary>
        /// Written when non-empty.
        /// </summary>
        public string ProstheticToothModelFileHashSHA;

        [XmlIgnore]
        public Boolean ProstheticToothModelFileHashSHASpecified
        {
            get
            {
                return !String.IsNullOrEmpty(ProstheticToothModelFileHashSHA);
            }
        }

        /// <summary>
        /// Written when non-empty.
        /// </summary>
        public string ProstheticToothSetVersion;

        [XmlIgnore]
        public Boolean ProstheticToothSetVersionSpecified
        {
            get
            {
                return (!String.IsNullOrEmpty(ProstheticToothSetVersion));
            }
        }

        /// <summary>
        /// Written when non-empty.
        /// </summary>
        public string ProstheticToothSetChecksum;

        [XmlIgnore]
        public Boolean ProstheticToothSetChecksumSpecified
        {
            get
            {
                return (!String.IsNullOrEmpty(ProstheticToothSetChecksum));
            }
        }

        /// <summary>
        /// This and the following nullable prosthetic and partial-framework flags are each written
        /// when assigned, whether true or false. Null leaves the element out.
        /// </summary>
        public bool? ProstheticToothHasBasalAdaptions;

        [XmlIgnore]
        public Boolean ProstheticToothHasBasalAdaptionsSpecified
        {
            get
            {
                return ProstheticToothHasBasalAdaptions != null;
            }
        }

        public bool? ProstheticToothRequireMachining;

        [XmlIgnore]
        public Boolean ProstheticToothRequireMachiningSpecified
        {
            get
            {
                return ProstheticToothRequireMachining != null;
            }
        }

        public bool? ProstheticToothSetLibraryRequiredMachining;

        [XmlIgnore]
        public Boolean ProstheticToothSetLibraryRequiredMachiningSpecified
        {
            get
            {
                return ProstheticToothSetLibraryRequiredMachining != null;
            }
        }

        public bool? ProstheticToothHasAnatomicalAreaChanges;

        [XmlIgnore]
        public Boolean ProstheticToothHasAnatomicalAreaChangesSpecified
        {
            get
            {
                return ProstheticToothHasAnatomicalAreaChanges != null;
            }
        }

        public bool? ProstheticToothWasScaled;

        [XmlIgnore]
        public Boolean ProstheticToothWasScaledSpecified
        {
            get
            {
                return ProstheticToothWasScaled != null;
            }
        }

        public bool? ProstheticToothConfidentialFileFormat;

        [XmlIgnore]
        public Boolean ProstheticToothConfidentialFileFormatSpecified
        {
            get
            {
                return ProstheticToothConfidentialFileFormat != null;
            }
        }

        public bool? PartialFrameworkContainsToothModel;

        [XmlIgnore]
        public Boolean PartialFrameworkContainsToothModelSpecified
        {
            get
            {
                return PartialFrameworkContainsToothModel != null;
            }
        }

        public bool? PartialFrameworkContainsTelescope;

        [XmlIgnore]
        public Boolean PartialFrameworkContainsTelescopeSpecified
        {
            get
            {
                return PartialFrameworkContainsTelescope != null;
            }
        }

        /// <summary>
        /// XmlSerializer pairs a flag with its member by name, so declaring the flag before the
        /// field makes no difference.
        /// </summary>
        [XmlIgnore]
        public Boolean VirtualPreparationMarginForVeneerSpecified
        {
            get
            {
                // Each of the four virtual margins needs a non-empty ToothScanFileName and at
                // least one point, the same rule as PreparationMargin.
                return ToothScanFileNameSpecified && (VirtualPreparationMarginForVeneer != null && VirtualPreparationMarginForVeneer.Count > 0);
            }
        }

        /// <summary>
        /// Initialised empty, so it is not written until points are added and a scan file name is
        /// set.
        /// </summary>
        public List<Vec3> VirtualPreparationMarginForVeneer = new List<Vec3>();

        [XmlIgnore]
        public Boolean VirtualPreparationMarginForCrownSpecified
        {
            get
            {
                // Uses the same scan-name and non-empty rule as the veneer margin.
                return ToothScanFileNameSpecified && (VirtualPreparationMarginForCrown != null && VirtualPreparationMarginForCrown.Count > 0);
            }
        }

        public List<Vec3> VirtualPreparationMarginForCrown = new List<Vec3>();

        [XmlIgnore]
        public Boolean VirtualPreparationMarginForOrthoPlanVeneerSpecified
        {
            get
            {
                // Uses the same scan-name and non-empty rule as the veneer margin.
                return ToothScanFileNameSpecified && (VirtualPreparationMarginForOrthoPlanVeneer != null && VirtualPreparationMarginForOrthoPlanVeneer.Count > 0);
            }
        }

        public List<Vec3> VirtualPreparationMarginForOrthoPlanVeneer = new List<Vec3>();

        [XmlIgnore]
        public Boolean VirtualPreparationMarginForOrthoPlanCrownSpecified
        {
            get
            {
                // Uses the same scan-name and non-empty rule as the veneer margin.
                return ToothScanFileNameSpecified && (VirtualPreparationMarginForOrthoPlanCrown != null && VirtualPreparationMarginForOrthoPlanCrown.Count > 0);
            }
        }

        public List<Vec3> VirtualPreparationMarginForOrthoPlanCrown = new List<Vec3>();

        [XmlIgnore]
        public Boolean VirtualPreparationAxisForVeneerSpecified
        {
            get
            {
                // Combines the scan-name requirement with the direction rule. A finite, non-zero
                // axis is still dropped when ToothScanFileName is empty.
                return ToothScanFileNameSpecified && (!VirtualPreparationAxisForVeneer.isNaN_Or_Infinity) && (!VirtualPreparationAxisForVeneer.isZeroVector);
            }
        }

        public Vec3 VirtualPreparationAxisForVeneer = Vec3.NaN;

        [XmlIgnore]
        public Boolean VirtualPreparationAxisForCrownSpecified
        {
            get
            {
                // Uses the same scan-name and direction rule as the veneer axis.
                return ToothScanFileNameSpecified && (!VirtualPreparationAxisForCrown.isNaN_Or_Infinity) && (!VirtualPreparationAxisForCrown.isZeroVector);
            }
        }

        public Vec3 VirtualPreparationAxisForCrown = Vec3.NaN;

        [XmlIgnore]
        public Boolean VirtualPreparationAxisForOrthoPlanVeneerSpecified
        {
            get
            {
                // Uses the same scan-name and direction rule as the veneer axis.
                return ToothScanFileNameSpecified && (!VirtualPreparationAxisForOrthoPlanVeneer.isNaN_Or_Infinity) && (!VirtualPreparationAxisForOrthoPlanVeneer.isZeroVector);
            }
        }

        public Vec3 VirtualPreparationAxisForOrthoPlanVeneer = Vec3.NaN;

        [XmlIgnore]
        public Boolean VirtualPreparationAxisForOrthoPlanCrownSpecified
        {
            get
            {
                // Uses the same scan-name and direction rule as the veneer axis.
                return ToothScanFileNameSpecified && (!VirtualPreparationAxisForOrthoPlanCrown.isNaN_Or_Infinity) && (!VirtualPreparationAxisForOrthoPlanCrown.isZeroVector);
            }
        }

        public Vec3 VirtualPreparationAxisForOrthoPlanCrown = Vec3.NaN;

        [XmlIgnore]
        public bool OrthoToothModelFromScanDataMatrixSpecified
        {
            get
            {
                // Only all-zero and NaN or infinite matrices are left out. Identity is written,
                // unlike the ZRotationMatrix* members.
                return (!OrthoToothModelFromScanDataMatrix.isNaN_Or_Infinity) && (!OrthoToothModelFromScanDataMatrix.isZero);
            }
        }

        /// <summary>
        /// Defaults to Matrix4.Zero, so nothing is written until a real matrix is stored.
        /// </summary>
        public Matrix4 OrthoToothModelFromScanDataMatrix = Matrix4.Zero;

        /// <summary>
        /// Nullable flag written whenever assigned.
        /// </summary>
        public bool? OrthoToothModelHasBeenMoved;

        [XmlIgnore]
        public bool OrthoToothModelHasBeenMovedSpecified
        {
            get
            {
                return OrthoToothModelHasBeenMoved != null;
            }
        }

        /// <summary>
        /// Nested object written as a child element whenever non-null.
        /// </summary>
        public DebugToothInformation DebugToothInformation;

        [XmlIgnore]
        public bool DebugToothInformationSpecified
        {
            get
            {
                return (DebugToothInformation != null);
            }
        }
        #endregion
    }
}
