using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;
using ImplantPlanningInfo = ImplantPlanningInfoFile.ImplantPlanningInfo;

namespace DentalHelperLib
{
    /// <summary>
    /// State and helpers of the implant planning that the import, the library manager and the
    /// planning steps share (no views involved).
    /// </summary>
    public static partial class ImplantPlanningHelper
    {
        /// <summary>
        /// The jaw the implant planning works on.
        /// </summary>
        public static Jaw Jaw { get; set; }

        /// <summary>
        /// The anchor pins on the planning jaw (empty without a jaw).
        /// </summary>
        public static List<AnchorPin> AnchorPins
        {
            get { return Jaw == null ? new List<AnchorPin>() : Jaw.AllParts.OfType<AnchorPin>().ToList(); }
        }

        /// <summary>
        /// The planned implants on the planning jaw (empty without a jaw).
        /// </summary>
        public static List<PlanningImplant> PlanningImplants
        {
            get { return Jaw == null ? new List<PlanningImplant>() : Jaw.AllParts.OfType<PlanningImplant>().ToList(); }
        }

        /// <summary>
        /// While true, no secondary (DICOM) view of the planning is opened.
        /// </summary>
        public static bool DisallowOpeningOfSecondaryViews { get; set; }

        /// <summary>
        /// The .implantPlanningInfo file named on the command line, if any.
        /// </summary>
        public static string ImplantPlanningInfoFilePassedAsCommandLineFile { get; set; }

        /// <summary>
        /// Long-path ("\\?\" and "\\?\UNC\") prefixes are taken off, because the mesh and report
        /// writers do not accept them.
        /// </summary>
        public static string RemoveUNCMarkerDueToIncompatibility(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                return @"\\" + path.Substring(8);
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
                return path.Substring(4);
            return path;
        }

        /// <summary>
        /// The planning infos imported into the jaw, in import order.
        /// </summary>
        public static List<ImplantPlanningInfo> GetImplantPlanningInfoList(Jaw jaw)
        {
            var list = jaw?.ImportedImplantPlanningInformationObject as List<object>;
            return list == null ? new List<ImplantPlanningInfo>() : list.OfType<ImplantPlanningInfo>().ToList();
        }

        /// <summary>
        /// The planning info imported first into the planning jaw, or null.
        /// </summary>
        public static ImplantPlanningInfo GetImportedIPIFileForStaticJaw()
        {
            return GetImplantPlanningInfoList(Jaw).FirstOrDefault();
        }

        /// <summary>
        /// The second planning info of a dual-jaw import, or null.
        /// </summary>
        public static ImplantPlanningInfo GetImportedIPIFileForMovingJaw()
        {
            return GetImplantPlanningInfoList(Jaw).Skip(1).FirstOrDefault();
        }

        /// <summary>
        /// SHA-256 file hash of the registration object that the planning registered with: the
        /// available registration object whose checksum is the one used for registration. Null when
        /// the file names none.
        /// </summary>
        public static string GetSHA256FileHashOfRegistrationObjectFromImportedIPIFile(ImplantPlanningInfo ipi)
        {
            var registration = ipi?.DicomRegistrationInformation;
            if (registration?.AvailableDicomRegistrationObjects == null || registration.RegistrationObjectChecksumUsedForRegistration == null)
                return null;
            var used = registration.AvailableDicomRegistrationObjects.FirstOrDefault(o => string.Equals(o.RegistrationObjectChecksum, registration.RegistrationObjectChecksumUsedForRegistration, StringComparison.InvariantCultureIgnoreCase));
            return used?.SHA256FileHash;
        }

        public static string GetSHA256FileHashOfRegistrationObjectUsedForPlanningInStaticJaw()
        {
            return GetSHA256FileHashOfRegistrationObjectFromImportedIPIFile(GetImportedIPIFileForStaticJaw());
        }

        public static string GetSHA256FileHashOfRegistrationObjectUsedForPlanningInMovingJaw()
        {
            return GetSHA256FileHashOfRegistrationObjectFromImportedIPIFile(GetImportedIPIFileForMovingJaw());
        }

        /// <summary>
        /// Checksum of the mesh of the part (null without a part).
        /// </summary>
        public static string GetChecksumOfMesh(ToothPart toothPart)
        {
            return toothPart?.GetMeshChecksum();
        }

        /// <summary>
        /// True when planned implants sit on upper and on lower teeth of the jaw.
        /// </summary>
        public static bool IsImplantPlanningInLowerAndUpperJaw(Jaw jaw)
        {
            if (jaw == null)
                return false;
            return jaw.Teeth.Any(t => t.IsUpper == true && t.Parts.Any(p => p is PlanningImplant))
                && jaw.Teeth.Any(t => t.IsLower == true && t.Parts.Any(p => p is PlanningImplant));
        }

        /// <summary>
        /// Marks the teeth of the given jaw half as antagonists of the planning.
        /// </summary>
        public static void SetJawAsAntagonist(Jaw jaw, JawType jawType)
        {
            jaw?.SetJawAsAntagonist(jawType);
        }

        /// <summary>
        /// The library signature of the config must hold now and must have held when its part was
        /// loaded (the part's file still has the hash it had on load). Anything that cannot be
        /// verified counts as invalid.
        /// </summary>
        public static bool CheckImplantPartLibrarySignatureNowAndOnLoad(ImplantConfig config, ToothPart loadedPart)
        {
            if (config == null || loadedPart == null || !config.IsSigned)
                return false;
            return loadedPart.HashFromFileOnLoad_IsStillEqualTo(loadedPart.FileName);
        }

        /// <summary>
        /// As CheckImplantPartLibrarySignatureNowAndOnLoad, without a loaded part to compare.
        /// </summary>
        public static bool CheckImplantPartLibrarySignatureNowAndOnLoadWithoutCheckForPartInfos(ImplantConfig config)
        {
            return config != null && config.IsSigned;
        }

        /// <summary>
        /// Builds the spline curve through the points, transformed by the matrix.
        /// </summary>
        public static SplineCurveDrawingInterface GenerateSplineCurveFromPointList(Scene scene, List<Vec3> points, System.Drawing.Color color, int splineType, Matrix4 transformation)
        {
            var curve = new SplineCurveDrawingInterface(scene, splineType) { Color = color };
            if (points != null)
            {
                foreach (var point in points)
                    curve.AddControlPoint(transformation * point);
            }
            return curve;
        }

        /// <summary>
        /// Angle in degrees between the occlusal axes of two parts. With useSecondaryConnection, a
        /// part whose config (the tooth's config for its part type) has a secondary connection
        /// counts with the occlusal axis of that connection instead.
        /// </summary>
        public static double CalculateAngleBetweenToothParts(ToothPart tp1, ToothPart tp2, bool useSecondaryConnection)
        {
            Vec3 a = GetAxisOcclusalForAngle(tp1, useSecondaryConnection);
            Vec3 b = GetAxisOcclusalForAngle(tp2, useSecondaryConnection);
            return Math.Acos(Math.Max(-1, Math.Min(1, a.Dot(b)))) * 180.0 / Math.PI;
        }

        private static Vec3 GetAxisOcclusalForAngle(ToothPart tp, bool useSecondaryConnection)
        {
            ImplantConfig config = useSecondaryConnection ? tp.Tooth?.ImplantConfigSetup?.GetConfig(tp.PartType) : null;
            if (config?.SelectedMatrixToSecondaryConnection == null)
                return tp.AxisOcclusal.GetNormalized();
            Matrix4 toWorld = tp.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").GetValueOrDefault(Matrix4.Identity) * tp.MatrixToWorld;
            return toWorld.MultDirMatrix(config.SelectedSecondaryConnectionAxisOcclusal).GetNormalized();
        }

        /// <summary>
        /// Rebuilds the collision hull and the safety-distance object of the implant (engine work).
        /// </summary>
        public static void UpdateCollisionHullAndSafetyDistanceObject(PlanningImplant implant, ViewerObject collisionHull, ViewerObject safetyDistanceObject)
        {
            implant?.UpdateCollisionHullAndSafetyDistanceObject();
        }

        /// <summary>
        /// Writes each anchor pin's index into its text object on the planning jaw.
        /// </summary>
        public static void UpdateAnchorPinTextObjects()
        {
            var textObjects = Jaw?.ImplantPlanningData?.AnchorPinTextObjects;
            if (textObjects == null)
                return;
            foreach (KeyValuePair<AnchorPin, TextObject> pair in textObjects)
                pair.Value.Text = pair.Key.PinIndex;
        }

        /// <summary>
        /// True for a part that was extracted virtually in the planning.
        /// </summary>
        public static bool IsToothPartVirtuallyExtracted(ToothPart toothPart)
        {
            return toothPart != null && toothPart.IsVirtuallyExtracted;
        }

        /// <summary>
        /// The value limited to [min, max].
        /// </summary>
        public static double ClampValue(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// The left and right mandibular nerves of the planning, if segmented.
        /// </summary>
        public static ImplantPlanningNerveObject LeftNerve { get; set; }

        public static ImplantPlanningNerveObject RightNerve { get; set; }

        /// <summary>
        /// When set, only these teeth may get the focus of the views.
        /// </summary>
        public static List<Tooth> TeethThatMayBeFocused { get; set; }

        /// <summary>
        /// True while a step shows the planning in inspection mode.
        /// </summary>
        public static bool IsInspectionModeRunning { get; set; }

        public static bool IsSettingFocusInSecondaryViewsAllowed { get; set; } = true;

        /// <summary>
        /// Slice thickness of the secondary views.
        /// </summary>
        public static double CurrentSliceThickness { get; set; }

        /// <summary>
        /// A DICOM scan the views show even if it is not the primary one; null for none.
        /// </summary>
        public static DicomScan ForceThisDicomScanToShowInImplantPlanningViews { get; set; }

        /// <summary>
        /// Checksum of the registration object the imported planning of the static jaw used.
        /// </summary>
        public static string GetChecksumOfRegistrationObjectForStaticJaw()
        {
            return Jaw?.SurgicalGuideData?.LoadedToothPartsAfterImportInformation?.RegistrationObjectChecksum;
        }

        /// <summary>
        /// Checksum of the registration object the imported planning of the moving jaw used.
        /// </summary>
        public static string GetChecksumOfRegistrationObjectForMovingJaw()
        {
            return Jaw?.SurgicalGuideData?.LoadedToothPartsAfterImportInformation?.RegistrationObjectChecksumMovingJaw;
        }

        /// <summary>
        /// True when the part's mesh is the registration object of the static jaw.
        /// </summary>
        public static bool IsToothPartRegistrationObjectForStaticJaw(ToothPart toothPart)
        {
            string checksum = GetChecksumOfRegistrationObjectForStaticJaw();
            return toothPart != null && !string.IsNullOrEmpty(checksum) && checksum == GetChecksumOfMesh(toothPart);
        }

        /// <summary>
        /// True when the part's mesh is the registration object of the moving jaw.
        /// </summary>
        public static bool IsToothPartRegistrationObjectForMovingJaw(ToothPart toothPart)
        {
            string checksum = GetChecksumOfRegistrationObjectForMovingJaw();
            return toothPart != null && !string.IsNullOrEmpty(checksum) && checksum == GetChecksumOfMesh(toothPart);
        }

        /// <summary>
        /// As IsToothPartRegistrationObjectForStaticJaw(toothPart); when no registration object
        /// was recorded for the static jaw, the answer is whenNoneRecorded.
        /// </summary>
        public static bool IsToothPartRegistrationObjectForStaticJaw(ToothPart toothPart, bool whenNoneRecorded)
        {
            if (string.IsNullOrEmpty(GetChecksumOfRegistrationObjectForStaticJaw()))
                return whenNoneRecorded;
            return IsToothPartRegistrationObjectForStaticJaw(toothPart);
        }

        /// <summary>
        /// As IsToothPartRegistrationObjectForMovingJaw(toothPart); when no registration object
        /// was recorded for the moving jaw, the answer is whenNoneRecorded.
        /// </summary>
        public static bool IsToothPartRegistrationObjectForMovingJaw(ToothPart toothPart, bool whenNoneRecorded)
        {
            if (string.IsNullOrEmpty(GetChecksumOfRegistrationObjectForMovingJaw()))
                return whenNoneRecorded;
            return IsToothPartRegistrationObjectForMovingJaw(toothPart);
        }

        /// <summary>
        /// True when the CT alignment (registration) mesh of the static jaw no longer has the
        /// checksum recorded for it.
        /// </summary>
        public static bool CTAlignmentObjectWasModifiedManuallyForStaticJaw()
        {
            ToothPart mesh = Jaw?.ImplantPlanningData?.RegistrationInformation?.DicomRegistrationMesh;
            string checksum = GetChecksumOfRegistrationObjectForStaticJaw();
            return mesh != null && !string.IsNullOrEmpty(checksum) && checksum != GetChecksumOfMesh(mesh);
        }

        /// <summary>
        /// True when the CT alignment (registration) mesh of the moving jaw no longer has the
        /// checksum recorded for it.
        /// </summary>
        public static bool CTAlignmentObjectWasModifiedManuallyForMovingJaw()
        {
            ToothPart mesh = Jaw?.ImplantPlanningData?.RegistrationInformationForMovingJaw?.DicomRegistrationMesh;
            string checksum = GetChecksumOfRegistrationObjectForMovingJaw();
            return mesh != null && !string.IsNullOrEmpty(checksum) && checksum != GetChecksumOfMesh(mesh);
        }

        /// <summary>
        /// The placement of the static jaw's registration mesh; identity when there is none.
        /// </summary>
        public static Matrix4 GetTransformationOfRegistrationObjectForStaticJaw()
        {
            ToothPart mesh = Jaw?.ImplantPlanningData?.RegistrationInformation?.DicomRegistrationMesh;
            return mesh != null ? mesh.MatrixToWorld : Matrix4.Identity;
        }

        /// <summary>
        /// The path of the file the part was loaded from, with that file's extension.
        /// </summary>
        public static string GetFilePathWithOriginalExtension(ToothPart toothPart)
        {
            return toothPart?.FileName;
        }

        /// <summary>
        /// The path in the project folder for a prosthesis mesh: its save file name there.
        /// </summary>
        public static string GetFilePathOfProsthesisMesh(ToothPart toothPart, string projectDir)
        {
            if (toothPart == null || string.IsNullOrEmpty(projectDir) || string.IsNullOrEmpty(toothPart.SaveFileName))
                return string.Empty;
            return System.IO.Path.Combine(projectDir, System.IO.Path.GetFileName(toothPart.SaveFileName));
        }

        /// <summary>
        /// The library signature check for the implant config of the tooth with the given number
        /// and its loaded part of the given type.
        /// </summary>
        public static bool CheckImplantPartLibrarySignatureNowAndOnLoad(int toothNumber, ToothPartType partType)
        {
            Tooth tooth = Jaw?.Teeth.Find(t => t.ToothNumber == toothNumber);
            if (tooth == null)
                return false;
            return CheckImplantPartLibrarySignatureNowAndOnLoad(tooth.ImplantConfigs?.ImplantForImplantPlanningConfig, tooth.GetPartByType(partType));
        }

        /// <summary>
        /// The .dicomInfo file in the project folder of the planned jaw that records the given
        /// DICOM series; empty when there is none.
        /// </summary>
        public static string GetDicomInfoFilePathAssociatedToCurrentPatientDicomDataInProjectFolder(string lookForThisPatientDicomSeriesUID)
        {
            string projectDir = Jaw?.ProjectDir;
            if (string.IsNullOrEmpty(lookForThisPatientDicomSeriesUID) || string.IsNullOrEmpty(projectDir) || !System.IO.Directory.Exists(projectDir))
            {
                return string.Empty;
            }

            foreach (string file in System.IO.Directory.GetFiles(projectDir, "*.dicomInfo"))
            {
                try
                {
                    using (var stream = System.IO.File.OpenRead(file))
                    {
                        if (DentalConfig.ConfigBase.GetXmlSerializer(typeof(DicomInfoFileXML.DicomInfo)).Deserialize(stream) is DicomInfoFileXML.DicomInfo info
                            && (info.DicomSelectedSeriesUID == lookForThisPatientDicomSeriesUID
                                || info.DicomDatasets.Any(d => d.DicomSelectedSeriesUID == lookForThisPatientDicomSeriesUID)))
                        {
                            return file;
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // Not a DICOM info file: it records no series.
                }
            }
            return string.Empty;
        }
    }
}
