/*
 * Defines the XML records that describe an implant planning: registration between DICOM and scan
 * coordinates, nerves, sinus segmentation, collision objects, input and output files, the
 * panoramic curve, virtually extracted tooth meshes, objects to move after registration, and
 * anchor pins. Many geometric fields come in pairs, one per coordinate system, and file names sit
 * next to hash strings. Unset fields start as NaN, zero or null, and the matching Specified
 * properties tell XmlSerializer to leave them out. The file also holds a natural-order string
 * comparer. NumericComparer hands pairs of strings to StringLogicalComparer, which compares runs
 * of digits by their numeric value.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Security.Cryptography;
using DentalServices;
using welnodor;
using System.Collections;
using ConstructionInfoFileXML;
using DentalConfig;
using DentalData;
using DentalBaseDotNet;


namespace ImplantPlanningInfoFile
{
    [Serializable]
    [GenerateXmlSerializerInclude]
    public class DicomRegistrationInformationOutput
    {
        /// <summary>
        /// NaN is the unset default; unlike the extracted-mesh threshold below, this field has no
        /// Specified flag, so it is written even when NaN.
        /// </summary>
        public double IsoThresholdUsedForRegistrationMeshGeneration = Double.NaN;
        public List<DicomRegistrationObjectInformation> AvailableDicomRegistrationObjects;
        public string RegistrationObjectChecksumUsedForRegistration;
        public bool DicomRegistrationWasPerformedAndAcceptable;
        public string ExtractedDicomSurfaceMeshUsedForRegistrationChecksum;
        public double ExtractedProsthesisMeshUsedIsosurfaceThreshold = Double.NaN;
        public bool DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase;
        public bool DicomRegistrationMeshWasEditedAfterRegistration;
        public bool ExtractedProsthesisMeshWasManuallyEdited;
        public bool RegistrationInfluencedManually;
        public Matrix4? ManualRegistrationMatrix;
        public Matrix4? DicomCoordinatesToScanCoordinatesTransformation;
        public Matrix4? ScanCoordinatesToDicomCoordinatesTransformation;
        public List<AdditionalObjectToTransformAfterRegistration> AdditionalObjectsToTransformAfterRegistration;
        public Matrix4? SceneOrientationTransformationAfterCTAlignment;
        public bool? AllowBoneSupportedGuideWithoutPerformedAndPreciseRegistration;
        /// <summary>
        /// It starts as an empty instance, so the property returns a usable object unless a caller
        /// assigns null. XmlSerializer goes through the public property, since private fields are
        /// not serialized.
        /// </summary>
        private ThreePointAlignmentRegistration _threePointAlignmentRegistration = new ThreePointAlignmentRegistration();



        [XmlIgnore]
        public bool ExtractedProsthesisMeshUsedIsosurfaceThresholdSpecified { get { return !Double.IsNaN(ExtractedProsthesisMeshUsedIsosurfaceThreshold); } }
        /// <summary>
        /// An empty list is treated like a missing one, so no empty element is written.
        /// </summary>
        [XmlIgnore]
        public bool AdditionalObjectsToTransformAfterRegistrationSpecified { get { return (AdditionalObjectsToTransformAfterRegistration != null) && (AdditionalObjectsToTransformAfterRegistration.Count > 0); } }
        [XmlIgnore]
        public bool SceneOrientationTransformationAfterCTAlignmentSpecified { get { return SceneOrientationTransformationAfterCTAlignment.HasValue; } }

        public ThreePointAlignmentRegistration ThreePointAlignmentRegistration
        {
            get { return _threePointAlignmentRegistration; }
            set { _threePointAlignmentRegistration = value; }
        }



    }

    [Serializable]
    [GenerateXmlSerializerInclude]
    public class ImplantPlanningNerveObjectInformation
    {
        public int ID;
        public ToothPartType NerveType;
        public double NerveRadius;
        public double NerveDiameter;
        public List<Vec3> NerveControlPointsInDicomCoordinates;
        public List<Vec3> NerveControlPointsInScanCoordinates;
        public bool WasSkippedByUser;

        [XmlIgnore]
        public bool NerveRadiusSpecified { get { return NerveRadius > 0; } }
        [XmlIgnore]
        public bool NerveDiameterSpecified { get { return NerveDiameter > 0; } }

        [XmlIgnore]
        public bool NerveControlPointsInDicomCoordinatesSpecified { get { return (NerveControlPointsInDicomCoordinates != null) && (NerveControlPointsInDicomCoordinates.Count > 0); } }
        [XmlIgnore]
        public bool NerveControlPointsInScanCoordinatesSpecified { get { return (NerveControlPointsInScanCoordinates != null) && (NerveControlPointsInScanCoordinates.Count > 0); } }
    }

    [Serializable]
    [GenerateXmlSerializerInclude]
    public class ImplantPlanningSinusSegmentationInformation
    {
        public int ID;
        public Vec3 SeedPointInDicomCoordinates;
        /// <summary>
        /// The DICOM seed point has neither a NaN default nor a Specified flag, so it is always
        /// written. The scan-coordinate seed starts as NaN and is written only once it is finite.
        /// </summary>
        public Vec3 SeedPointInScanCoordinates = Vec3.NaN;
        public int SegmentationUpperThreshold;
        public bool WasManuelEdited;
        public bool HasAcceptedIntersectionsWithInvasiveParts;
        public Vec3 ClickPointSecondViewAxial = Vec3.NaN;

        [XmlIgnore]
        public bool SeedPointInScanCoordinatesSpecified { get { return !SeedPointInScanCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool ClickPointSecondViewAxialSpecified { get { return !ClickPointSecondViewAxial.isNaN_Or_Infinity; } }
    }

    [Serializable]
    [GenerateXmlSerializerInclude]
    public class ImplantPlanningGenericCollisionObjectInformation
    {
        public string FileName;
        public Matrix4 MeshTransformationToDicomCoordinateSystem;
        public Matrix4 MeshTransformationToScanCoordinateSystem;
        public string SHA256FileHash;
    }

    [Serializable]
    public class ImplantPlanningInputFile
    {
        public string FileName { get; set; }
        public string SHA256FileHash { get; set; }
        public ToothPartType ToothPartType { get; set; }
    }

    [Serializable]
    public class ImplantPlanningOutputFile
    {
        public string FileName { get; set; }
        public string SHA256FileHash { get; set; }
    }

    
    [Serializable]
    [GenerateXmlSerializerInclude]
    public class ImplantPlanningPanoramicCurveObjectInformation
    {
        public List<Vec3> CurveControlPointsInDicomCoordinates;
        public List<Vec3> CurveControlPointsInScanCoordinates;
    }

    [Serializable]
    [GenerateXmlSerializerInclude]
    public class VirtualToothExtractionMeshInformation
    {
        public string FileNameForSavedMeshInScanCoordinates;
        public string FileNameForSavedMeshInDicomCoordinates;
        public string FilePathOfOriginalMesh;
        public string SHA256FileHashScanCoordinates;
        public string SHA256FileHashDicomCoordinates;
        public string SHA256FileHashOfOriginalMesh;
        public string ToothNumbers;
        public ToothPartType ToothPartTypeInPlanning;
        public bool? WasUsedRegistrationObject;
    }

    [Serializable]
    [GenerateXmlSerializerInclude]
    public class AdditionalObjectToTransformAfterRegistration
    {
        public string NameForDisplay;
        public string ObjectTypeName;
        public string FileName;
        public string SHA256FileHash;
        public bool WasSelectedToApplyRegistration;
    }


    [Serializable]
    public class AnchorPinInfo
    {
        public int ID;
        public string AnchorPinLibraryEntryDescriptor;
        public double? AnchorPinOfficialLength;
        public double? AnchorPinOfficialDiameterBody;
        public double? AnchorPinOfficialDiameterPlatform;
        public string AnchorPinLibrarySignature;
        public bool? AnchorPinLibrarySignatureWasCorrect;
        public bool? UsedAnchorPinLibraryWasLocallyAvailable;
        public string AnchorPinOriginalSTLChecksum;
        public string AnchorPinSupportGeometryOriginalSTLChecksum;
        /// <summary>
        /// Every vector here starts as NaN and is written only once finite, per its Specified
        /// property below.
        /// </summary>
        public Vec3 AnchorPinAxisOcclusalInScanCoordinates = Vec3.NaN;
        public Vec3 AnchorPinAxisOcclusalInDicomCoordinates = Vec3.NaN;
        public Vec3 AnchorPinAxisImplantOrientationInScanCoordinates = Vec3.NaN;
        public Vec3 AnchorPinAxisImplantOrientationInDicomCoordinates = Vec3.NaN;
        public Vec3 AnchorPinReferencePointInDicomCoordinates = Vec3.NaN;
        public Vec3 AnchorPinReferencePointInScanCoordinates = Vec3.NaN;
        public Vec3 AnchorPinClickPointInDicomCoordinates = Vec3.NaN;
        public Vec3 AnchorPinClickPointInScanCoordinates = Vec3.NaN;
        /// <summary>
        /// Matrix4.Zero is the unset marker; AnchorPinRotationMatrixSpecified compares against it.
        /// </summary>
        public Matrix4 AnchorPinRotationMatrix = Matrix4.Zero;
        public Matrix4? MatrixAnchorPinGeometryInScanCoordinates;
        public Matrix4? MatrixAnchorPinGeometryInDicomCoordinates;

        [XmlIgnore]
        public bool AnchorPinLibraryEntryDescriptorSpecified { get { return AnchorPinLibraryEntryDescriptor != null; } }
        [XmlIgnore]
        public bool AnchorPinOfficialLengthSpecified { get { return AnchorPinOfficialLength != null; } }
        [XmlIgnore]
        public bool AnchorPinOfficialDiameterBodySpecified { get { return AnchorPinOfficialDiameterBody != null; } }
        [XmlIgnore]
        public bool AnchorPinOfficialDiameterPlatformSpecified { get { return AnchorPinOfficialDiameterPlatform != null; } }
        [XmlIgnore]
        public bool AnchorPinLibrarySignatureSpecified { get { return AnchorPinLibrarySignature != null; } }
        [XmlIgnore]
        public bool AnchorPinLibrarySignatureWasCorrectSpecified { get { return AnchorPinLibrarySignatureWasCorrect != null; } }
        [XmlIgnore]
        public bool UsedAnchorPinLibraryWasLocallyAvailableSpecified { get { return UsedAnchorPinLibraryWasLocallyAvailable != null; } }
        [XmlIgnore]
        public bool AnchorPinOriginalSTLChecksumSpecified { get { return AnchorPinOriginalSTLChecksum != null; } }
        [XmlIgnore]
        public bool AnchorPinSupportGeometryOriginalSTLChecksumSpecified { get { return AnchorPinSupportGeometryOriginalSTLChecksum != null; } }
        [XmlIgnore]
        public bool AnchorPinAxisOcclusalInScanCoordinatesSpecified { get { return !AnchorPinAxisOcclusalInScanCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool AnchorPinAxisOcclusalInDicomCoordinatesSpecified { get { return !AnchorPinAxisOcclusalInDicomCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool AnchorPinAxisImplantOrientationInScanCoordinatesSpecified { get { return !AnchorPinAxisImplantOrientationInScanCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool AnchorPinAxisImplantOrientationInDicomCoordinatesSpecified { get { return !AnchorPinAxisImplantOrientationInDicomCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool AnchorPinReferencePointInDicomCoordinatesSpecified { get { return !AnchorPinReferencePointInDicomCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool AnchorPinReferencePointInScanCoordinatesSpecified { get { return !AnchorPinReferencePointInScanCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool AnchorPinClickPointInDicomCoordinatesSpecified { get { return !AnchorPinClickPointInDicomCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool AnchorPinClickPointInScanCoordinatesSpecified { get { return !AnchorPinClickPointInScanCoordinates.isNaN_Or_Infinity; } }
        [XmlIgnore]
        public bool AnchorPinRotationMatrixSpecified { get { return AnchorPinRotationMatrix != Matrix4.Zero; } }
        /// <summary>
        /// Each nullable geometry matrix must be present, finite and not all zeros to be written.
        /// </summary>
        [XmlIgnore]
        public bool MatrixAnchorPinGeometryInScanCoordinatesSpecified { get { return MatrixAnchorPinGeometryInScanCoordinates != null && !MatrixAnchorPinGeometryInScanCoordinates.Value.isNaN_Or_Infinity && !MatrixAnchorPinGeometryInScanCoordinates.Value.isZero; } }
        [XmlIgnore]
        public bool MatrixAnchorPinGeometryInDicomCoordinatesSpecified { get { return MatrixAnchorPinGeometryInDicomCoordinates != null && !MatrixAnchorPinGeometryInDicomCoordinates.Value.isNaN_Or_Infinity && !MatrixAnchorPinGeometryInDicomCoordinates.Value.isZero;  } }
        
    }

    public class NumericComparer : IComparer
    {
        /// <summary>
        /// Only two strings get a natural comparison; any other pair returns -1 in either argument
        /// order, including two equal non-strings.
        /// </summary>
        public int Compare(object x, object y)
        {
            if (x is string && y is string)
                return (StringLogicalComparer.Compare((string)x, (string)y));
            else
                return (-1);
        }
    }

    public class StringLogicalComparer
    {
        /// <summary>
        /// Null sorts before non-null, and empty before non-empty. A string that begins with a
        /// symbol sorts before one that begins with a letter or digit. After that, characters are
        /// walked in pairs: letters compare case-insensitively and each run of digits compares as a
        /// whole number. Example: "file9" sorts before "file10" because the runs 9 and 10 differ in
        /// significant length.
        /// </summary>
        public static int Compare(string s1, string s2)
        {
            //Null check first, just write strings in alphabetical order
            if (s1 == null && s2 == null)
                return 0;
            if (s1 == null)
                return -1;
            if (s2 == null)
                return 1;
            //Handle Empty strings, just sort regularly
            if (s1.Equals(String.Empty) && s2.Equals(String.Empty))
                return 0;
            if (s1.Equals(String.Empty))
            {
                return -1;
            }
            if (s2.Equals(String.Empty))
            {
                return 1;
            }
            //Check if strings start with symbol or number
            bool s1Symbol = !(Char.IsLetterOrDigit(s1, 0));
            bool s2Symbol = !(Char.IsLetterOrDigit(s2, 0));

            //If one starts with symbol and the other doesn't they are not equal, and ordering can be determined.
            if (!s1Symbol && s2Symbol)
                return 1;
            if (s1Symbol & !s2Symbol)
                return -1;

            // Both markers advance together, except that CompareNum moves each one to the end of
            // its own digit run, so after "007" against "7" they point at different positions.
            int i1 = 0, i2 = 0; //Current index of s1 and s2, respectively.
            int r = 0; //Result of comparison

            //Walk through two the strings with two markers.
            do
            {
                // A digit against a non-digit ends the comparison with the digit side first, as
                // the else branch shows.
                bool s1Num = Char.IsDigit(s1, i1);
                bool s2Num = Char.IsDigit(s2, i2);

                //If both are characters:
                if (!s1Num && !s2Num)
                {
                    bool s1Let = Char.IsLetter(s1, i1);
                    bool s2Let = Char.IsLetter(s2, i2);
                    //If both are letters, then the case-insensitive comparison stands.
                    if ((s1Let && s2Let) || (!s1Let && !s2Let))
                    {
                        // Two non-letters, such as symbols or spaces, compare by char code. A
                        // letter against a non-letter puts the non-letter first.
                        if (s1Let && s2Let)
                        {
                            r = (Char.ToLower(s1[i1]).CompareTo(Char.ToLower(s2[i2])));
                        }
                        else
                        {
                            r = (s1[i1].CompareTo(s2[i2]));
                        }
                        if (r != 0) return r;
                    }
                    //If one is a letter and one is not, they are not equal. Order them appropriately.
                    else if (!s1Let & s2Let)
                        return -1;
                    else if (s1Let & !s2Let)
                        return 1;

                }
                //If both are numbers:
                else if (s1Num && s2Num)
                {
                    // CompareNum leaves i1 and i2 on the last digit of each run, so the increment
                    // below steps past the whole number.
                    r = CompareNum(s1, ref i1, s2, ref i2);
                    if (r != 0) return r;
                }
                else
                {
                    if (s1Num)
                        return -1;
                    if (s2Num)
                        return 1;
                }

                //We've made it this far, widen marker.
                i1++;
                i2++;
                // If everything matched up to this point, the string that ends first sorts first
                // ("ab" before "abc"); ending together gives 0, as with "A1" and "a1".
                if ((i1 >= s1.Length) && (i2 >= s2.Length))
                {
                    return 0;
                }
                else if (i1 >= s1.Length) //s2 is longer
                {
                    return -1;
                }
                else if (i2 >= s2.Length)
                {
                    return 1;
                }

            } while (true);
        }

        /// <summary>
        /// CompareNum
        /// While comparing two strings, we encountered two numbers. Create two markers, one for the start of the full number and one to extend
        /// to the end of the number. Compare the numbers for which has larger values. Ignore preceding zeros.
        /// </summary>
        /// <param name="s1"> First String to compare contains the number</param>
        /// <param name="i1"> First String Index while comparing</param>
        /// <param name="s2"> Second String to compare.</param>
        /// <param name="i2"> Second string index while comparing.</param>

        private static int CompareNum(string s1, ref int i1, string s2, ref int i2)
        {
            // Example: "007" against "12". The first run's significant digits start at index 2 and
            // end at 3, a length of 1, while "12" has a length of 2, so -1 is returned and "007"
            // sorts before "12".
            int nzStart1 = i1, nzStart2 = i2; //Value of i when it starts being Not a Zero (nz)
            int end1 = i1, end2 = i2; //End-markers
            ScanNumEnd(s1, i1, ref end1, ref nzStart1); //Gets the first non-Zero(NZ) to the end of a string of numbers. 
            ScanNumEnd(s2, i2, ref end2, ref nzStart2);
            int start1 = i1; //Copy of the starting Index of the string, used to calculate length
            i1 = end1 - 1; //Set i1, i2, to end of numbers to skip in comparison.
            int start2 = i2;
            i2 = end2 - 1;

            //Compare Lengths
            int nzLength1, nzLength2;
            nzLength1 = end1 - nzStart1;
            nzLength2 = end2 - nzStart2;
            //If Lengths differ, there are leading zeros.
            if (nzLength1 < nzLength2)
                return -1;
            if (nzLength1 > nzLength2)
                return 1;

            int length, length1, length2;
            //Walk through both numbers and compare magnitude.
            int j1 = nzStart1, j2 = nzStart2;
            // With equal significant lengths, comparing digit characters one by one matches
            // numeric order, because '0' to '9' are consecutive in char code.
            while (j1 <= i1)
            {
                int r = s1[j1].CompareTo(s2[j2]);
                if (r != 0) return r;
                j1++; j2++;
            }
            //If numbers are equal, and they are different lengths, return the one with more zeroes.
            //If numbers are equal, return 0.
            length1 = end1 - start1;
            length2 = end2 - start2;
            length = length1 - length2;
            if (length == 0)
                return (0);
            else if (length > 0)
                return -1;
            else
                return 1;
        }

        /// <summary>
        /// Scans a string of numbers starting at 'start' 
        /// </summary>
        private static void ScanNumEnd(string s, int start, ref int end, ref int nzStart)
        {
            // Moves end past consecutive digits and nzStart past leading zeros only. Example:
            // "x0420y" from 1 gives nzStart 2 and end 5, because the inner '0' comes after
            // countZeros turns false. The length check stops before Char.IsDigit could index past
            // the string. The caller only passes a start that is a digit, so end always moves at
            // least once.
            nzStart = start; //Initialize both to start, scan till number is > 0
            end = start;
            bool countZeros = true;
            while (Char.IsDigit(s, end))
            {
                if (countZeros && s[(int)end].Equals('0'))
                {
                    nzStart++;
                }
                else
                {
                    countZeros = false;
                }
                end++;
                if (end >= s.Length)
                {
                    break;
                }
            }
            return;
        }
    }
}
