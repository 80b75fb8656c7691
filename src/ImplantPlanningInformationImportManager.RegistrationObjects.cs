/*
 * Imports planning data tied to registration objects from an implant planning info file into a
 * jaw. Meshes are matched to the file's registration entries by SHA-256 file hash, loaded from the
 * project directory, repositioned with the stored transformation or the jaw's tilt matrix, and
 * recorded in the surgical guide data. The panoramic curve and the jaw plane are rebuilt from scan
 * or DICOM coordinates and moved by the registration transformation; each step returns
 * ProceedWithImport or SkipImportBecauseOfInconsistency. Bone reduction masks are stored per jaw,
 * and library states are filtered for inconsistencies. Console and marker helpers print or draw
 * imported configuration data for debugging.
 */
using Alphaleonis.Win32.Filesystem;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using static DentalData.Config;
using DentalData.SurgicalGuide;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using static DentalBaseDotNet.BoundingBox;
using static ImplantPlanningInfoFile.DicomRegistrationObjectInformation;
using static ImplantPlanningInfoFile.ImplantPlanningInfo;
using static ImplantPlanningHelpers.ImplantPlanningIPI;
using static ImplantPlanningHelpers.ImplantPlanningTransformations;
using Exception = System.Exception;
using File = Alphaleonis.Win32.Filesystem.File;
using Math = System.Math;
using Matrix4 = DentalBaseDotNet.Matrix4;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Vec3 = DentalBaseDotNet.Vec3;

namespace DentalHelperLib
{
    public partial class ImplantPlanningInformationImportManager
    {
        #region private methods
        
        /// <summary>
        /// Places a loaded part either by the transformation stored for its matching registration
        /// entry or, when no entry matches, by the jaw's tilt matrix. Matching uses the hash of the
        /// file on disk, so a file edited after planning never matches and falls through to the
        /// tilt branch.
        /// </summary>
        private void UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix(Jaw jaw, ToothPart tp, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool applyTiltProjectMatrixIfNecessary)
        {
            // The combined load and world matrix is inverted so the stored transformation can be
            // composed against the part's current placement; a missing LoadToothPartMatrix counts
            // as identity.
            Matrix4 inverseAffineMatrixOfLoadedPart = (tp.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Identity) * tp.MatrixToWorld;
            inverseAffineMatrixOfLoadedPart = inverseAffineMatrixOfLoadedPart.Inverse();
            // A singular matrix inverts to NaN, infinity or zero; in that case hash matching is
            // skipped entirely and only the tilt branch below can run.
            if(!inverseAffineMatrixOfLoadedPart.isNaN_Or_Infinity && !inverseAffineMatrixOfLoadedPart.isZero)
            {
                string sha256FileHashOfLoadedMesh = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(tp.FileName));
                foreach(ImplantPlanningInfoFile.DicomRegistrationObjectInformation driObject in ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
                {
                    // Entries without a hash are ignored, and the first entry whose hash equals
                    // the file's hash decides the placement.
                    if(driObject.SHA256FileHash != null && driObject.SHA256FileHash.Equals(sha256FileHashOfLoadedMesh))
                    {
                        // The guard uses != true, so both null and false allow repositioning; only
                        // a jaw already flagged as precisely registered in scan coordinates keeps
                        // its current matrix.
                        if (jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates != true)
                        {
                            // MatrixToWorld becomes MatrixToWorld * inverse(Load * World) *
                            // TransformationAppliedToOriginalMesh, then the change is pushed into
                            // the mesh and its axes.
                            tp.MatrixToWorld *= inverseAffineMatrixOfLoadedPart * driObject.TransformationAppliedToOriginalMesh;
                            tp.ApplyTransformationToMeshAndToothPartAxes();
                        }
                        // Sibling maxilla parts are only moved for a single-jaw planning file
                        // where the user has not yet chosen a jaw to plan on.
                        if (ipi.OriginatesFromDualJawCase != true && ipi.UserDecidedToPlanOnUpperJaw == null)
                        {
                            foreach (ToothPart congeneralPart in jaw.AllPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Maxilla, ToothPartType.MaxillaGumMesh)))
                            {
                                // Only maxilla or maxilla gum parts whose JawType differs from the
                                // loaded part's are moved, and only if the registration entry
                                // marks the mesh as transformed after the scene orientation fix.
                                if (driObject.MeshWasTransformedAfterSceneOrientationFix && congeneralPart.JawType != tp.JawType)
                                {
                                    // The shared inverse variable is overwritten with this part's
                                    // own inverse, so each sibling is composed against its own
                                    // load and world matrix.
                                    inverseAffineMatrixOfLoadedPart = (congeneralPart.GetMeshData_Matrix4("LoadToothPartMatrix") ?? Matrix4.Identity) * congeneralPart.MatrixToWorld;
                                    inverseAffineMatrixOfLoadedPart = inverseAffineMatrixOfLoadedPart.Inverse();
                                    congeneralPart.MatrixToWorld *= inverseAffineMatrixOfLoadedPart * driObject.TransformationAppliedToOriginalMesh;
                                    // The occlusal axis is set from the planning file before the
                                    // transformation is applied to mesh and axes.
                                    SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(congeneralPart, ipi);
                                    congeneralPart.ApplyTransformationToMeshAndToothPartAxes();
                                }
                            }
                        }
                        // Returning after the first hash match means the tilt matrix is never
                        // applied to a part that was placed from a registration entry.
                        return;
                    }
                }
            }
            // Reached when no entry matched or the inverse was unusable; the tilt matrix is
            // applied only if the caller asks for it and it is finite, non-zero and not identity,
            // since identity would change nothing.
            if(applyTiltProjectMatrixIfNecessary && !jaw.TiltProjectMatrix.isNaN_Or_Infinity &&
                !jaw.TiltProjectMatrix.isZero && !jaw.TiltProjectMatrix.isIdentity)
            {
                tp.MatrixToWorld *= jaw.TiltProjectMatrix;
                tp.ApplyTransformationToMeshAndToothPartAxes();
            }
        }

        /// <summary>
        /// Used to add additional tooth parts from IPI file (e.g. additional modelled design model parts, etc.)
        /// </summary>
        private void AddToothPartToTeeth(Jaw jaw, ToothPart partToAdd, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            // Any null argument makes the call a no-op.
            if (jaw == null || partToAdd == null || ipi == null)
            {
                return;
            }

            // Teeth are filtered by the planning jaw string, which is compared with the
            // lower-cased enum name, "lower" or "upper".
            foreach (Tooth tooth in jaw.Teeth)
            {
                // add tooth part to tooth if it belongs to upper or lower jaw 
                if (!(ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant()) && tooth.IsUpper == true) &&
                    !(ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) && tooth.IsLower == true))
                {
                    // A tooth passes only when the planning jaw is "lower" and the tooth is upper,
                    // or "upper" and the tooth is lower; every other tooth, including all teeth
                    // when the string is neither value, is skipped.
                    continue;
                }
                
                // IsPart stops the same part from being added twice to a tooth.
                if (tooth != null && !tooth.IsPart(partToAdd))
                {
                    tooth.AddPart(partToAdd);
                }
            }
        }

        /// <summary>
        /// Null arguments yield false; otherwise the check reduces to comparing the hash of the
        /// part's file.
        /// </summary>
        private bool IsToothPartAlsoRegistrationObject(ToothPart tp, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if(tp == null || ipi == null)
            {
                return false;
            }
            return IsToothPartByFileNameAlsoRegistrationObject(tp.FileName, ipi);
        }
        /// <summary>
        /// Returns true only when the file's freshly computed SHA-256 hash equals the registration
        /// object hash from the planning file; a missing name, missing hash on either side, or
        /// differing hash gives false.
        /// </summary>
        private bool IsToothPartByFileNameAlsoRegistrationObject(string toothPartFileName, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            if(toothPartFileName == null || toothPartFileName.IsNullOrEmpty() || ipi == null)
            {
                return false;
            }

            // The hash is computed now from the file on disk, not taken from a value cached at
            // load time.
            string sha256FileHashOfLoadedMesh = ToothPart.HashFromFileOnLoad_ComputeNow(toothPartFileName);
            string sha256FileHashOfRegistrationObjectFromImportedIPIFile = ImplantPlanningHelper.GetSHA256FileHashOfRegistrationObjectFromImportedIPIFile(ipi);
            if (sha256FileHashOfLoadedMesh == null || sha256FileHashOfRegistrationObjectFromImportedIPIFile == null)
            {
                return false;
            }

            return sha256FileHashOfLoadedMesh.Equals(sha256FileHashOfRegistrationObjectFromImportedIPIFile);
        }
        /// <summary>
        /// Looks up the registration entries whose hash equals the planning file's registration
        /// object hash, loads the first such file that exists and verifies, gives it its real part
        /// type and places it. Returns null if nothing loads; the out name is empty on early exit
        /// and otherwise holds the file name of the last matching entry tried, even when loading
        /// failed.
        /// </summary>
        private ToothPart TryToLoadRegistrationObject(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, out string originalRegistrationObjectFileName)
        {
            // Set first so every early return leaves the out parameter with a defined empty value.
            originalRegistrationObjectFileName = string.Empty;

            if (jaw == null || scene == null || ipi == null || ipi.DicomRegistrationInformation == null ||
                ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects == null)
            {
                return null;
            }

            // try to load registration object when the checksum is equal
            ToothPart registrationObject = null;
            // The registration object hash is recomputed on each iteration, and entries with a
            // different hash are skipped without touching the file system.
            foreach (ImplantPlanningInfoFile.DicomRegistrationObjectInformation driObject in ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects)
            {
                // if we have a match
                if (ImplantPlanningHelper.GetSHA256FileHashOfRegistrationObjectFromImportedIPIFile(ipi).Equals(driObject.SHA256FileHash))
                {
                    originalRegistrationObjectFileName = driObject.FileName;

                    // The project directory is made into a long-path UNC form for combining, then
                    // the UNC marker is removed again before the path is used for existence and
                    // loading.
                    string fullPath = ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(Path.Combine(FileUtil.FileIOLongPath.MakeUNC(jaw.ProjectDir), originalRegistrationObjectFileName));
                    if (File.Exists(fullPath))
                    {
                        // try to load registration object - use DicomRegistrationMesh as ToothPartType, 
                        // it will be converted later to an existent 'ToothPartType' after import succeeded
                        try
                        {
                            registrationObject = new ToothPart(ToothPartType.DicomRegistrationMesh, scene, fullPath);
                            // The file hash is stored under "LoadToothPartFileHash" in the part's
                            // mesh data right after loading.
                            registrationObject.SetMeshData_HashSHAFromFile(fullPath, "LoadToothPartFileHash");

                            // check if imported mesh is really registration object by hash
                            if (registrationObject != null && IsToothPartAlsoRegistrationObject(registrationObject, ipi))
                            {
                                // convert DicomRegistrationMesh to any of the ToothPart types available
                                string sha256FileHashOfRegistrationObjectFromImportedIPIFile = ImplantPlanningHelper.GetSHA256FileHashOfRegistrationObjectFromImportedIPIFile(ipi);
                                // Every input file whose hash equals the registration object hash
                                // is checked, so if several match, the last one's part type is
                                // kept.
                                foreach(ImplantPlanningInfoFile.ImplantPlanningInputFile ipif in ipi.ImplantPlanningInputFiles)
                                {
                                    if(sha256FileHashOfRegistrationObjectFromImportedIPIFile.Equals(ipif.SHA256FileHash) && 
                                        registrationObject.PartType != ipif.ToothPartType)
                                    {
                                        registrationObject.PartType = ipif.ToothPartType;
                                    }
                                }
                                
                                // Positioning happens only after the part type is final; the
                                // application setting decides whether the tilt matrix may be used
                                // when no registration entry matches.
                                UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix(jaw, registrationObject, ipi, Config.ApplicationSettings.DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix);

                                break; // loop does not need to continue at this point
                            }

                            // A loaded mesh whose file hash does not verify is disposed, and the
                            // loop moves on to the next matching entry.
                            registrationObject?.Dispose();
                            registrationObject = null;
                        }
                        catch (Exception ex)
                        {
                            // A load failure is logged as a session event and ends the search, so
                            // the method returns null even if later entries could have matched.
                            ErrorReporting.AddSessionEvent("Import implant planning information: DicomRegistrationMesh could not be loaded (" + fullPath + ")");
                            registrationObject?.Dispose(); 
                            registrationObject = null;
                            break; // loop does not need to continue at this point        
                        }
                    }
                }
            }

            return registrationObject;
        }
        /// <summary>
        /// Records file names, hashes and checksums of the loaded jaw scan or prosthesis mesh and
        /// its registration object in the jaw's surgical guide data, in the static-jaw fields or in
        /// the moving-jaw fields.
        /// </summary>
        private void UpdateSurgicalGuideDataWithLoadedToothParts(Jaw jaw, ToothPart loadedJawScanOrProthesisMesh, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            // sanity check
            if (jaw == null || loadedJawScanOrProthesisMesh == null || jaw.SurgicalGuideData == null ||
                jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation == null || ipi == null || ipi.DicomRegistrationInformation == null
                || Config.ApplicationSettings.ImplantPlanningMode == false)
            {
                // The method also does nothing while the application is not in implant planning
                // mode.
                return;
            }

            // Fields are written into this shared object, so a second call for the same branch
            // overwrites the first call's values.
            LoadedToothPartsAfterImplantPlanningInformationImport surgicalGuideData = jaw.SurgicalGuideData.LoadedToothPartsAfterImportInformation;
            // An empty checksum leaves the registration object file name empty instead of looking
            // up an entry.
            string checksumForUsedRegistrationObject = ipi.DicomRegistrationInformation.RegistrationObjectChecksumUsedForRegistration;
            
            // jaw scan or prothesis data are attached to static jaw in case of non-dual-jaw-case, this is sufficient for dual jaw case
            if (!isDualJawGuideDesignRequested ||
                (isDualJawGuideDesignRequested == true && ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant())))
            {
                // Non-dual cases always fill the static fields; a dual case fills them only when
                // the upper jaw was used for planning.
                surgicalGuideData.JawScanFileName = Path.GetFileName(loadedJawScanOrProthesisMesh.FileName);
                surgicalGuideData.JawScanSHA256FileHash = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(loadedJawScanOrProthesisMesh.FileName));
                // First requires an entry whose checksum equals the used checksum, ignoring case;
                // if none matches it throws InvalidOperationException.
                surgicalGuideData.RegistrationObjectFileName = string.IsNullOrEmpty(checksumForUsedRegistrationObject)
                    ? string.Empty : ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects.First(droi => droi.RegistrationObjectChecksum
                    .Equals(checksumForUsedRegistrationObject, StringComparison.InvariantCultureIgnoreCase)). FileName;
                // The registration object hash comes from the helper for the static jaw, while the
                // checksum below is computed from the mesh passed in.
                surgicalGuideData.RegistrationObjectSHA256FileHash = ImplantPlanningHelper.GetSHA256FileHashOfRegistrationObjectUsedForPlanningInStaticJaw();
                surgicalGuideData.RegistrationObjectChecksum = ImplantPlanningHelper.GetChecksumOfMesh(loadedJawScanOrProthesisMesh);
                // choosen registration object has already been loaded and also its sha256 filehash and checksum have been calculated
            }
            else if(isDualJawGuideDesignRequested && ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant()))
            {
                // The moving-jaw fields are filled for a dual-jaw design planned on the lower jaw.
                surgicalGuideData.JawScanFileNameMovingJaw = Path.GetFileName(loadedJawScanOrProthesisMesh.FileName);
                surgicalGuideData.JawScanSHA256FileHashMovingJaw = FileUtil.GetSHA256Hash(ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(loadedJawScanOrProthesisMesh.FileName));
                surgicalGuideData.RegistrationObjectFileNameMovingJaw = string.IsNullOrEmpty(checksumForUsedRegistrationObject)
                ? string.Empty : ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects.First(droi => droi.RegistrationObjectChecksum
                .Equals(checksumForUsedRegistrationObject, StringComparison.InvariantCultureIgnoreCase)).FileName;
                surgicalGuideData.RegistrationObjectSHA256FileHashMovingJaw = ImplantPlanningHelper.GetSHA256FileHashOfRegistrationObjectUsedForPlanningInMovingJaw();
                surgicalGuideData.RegistrationObjectChecksumMovingJaw = ImplantPlanningHelper.GetChecksumOfMesh(loadedJawScanOrProthesisMesh);
            }
            else
                ErrorReporting.HandleException(new Exception("SurgicalGuideData could not be updated with loaded tooth parts because they do not belong to any jaw."));
        }
        
        /// <summary>
        /// Builds the panoramic curve from the planning file's control points and attaches it,
        /// hidden and inactive, to the jaw's implant planning data.
        /// </summary>
        private ImportStates ImportPanoramicCurve(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            // sanity check
            if (scene == null || jaw == null || ipi == null || ipi.DicomRegistrationInformation == null ||
                ipi.PanoramicCurveInfosSpecified == false)
            {
                // Missing inputs or an unspecified curve block skip the import without touching
                // existing curve data.
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            // panoramic curve was already set before
            if (jaw.ImplantPlanningData.IsDualJawPlanning && jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
            {
                // In dual-jaw planning a curve that already exists is kept, so the second jaw's
                // import does not replace the first one's curve.
                return ImportStates.ProceedWithImport;
            }

            // The old curve is cleared before generation, so a failure below leaves the jaw with
            // no curve and the flag set to false.
            jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve = null;
            jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable = false;

            // generate panoramic curve object from import data
            SplineCurveDrawingInterface panoramicCurve = ImplantPlanningHelper.GenerateSplineCurveFromPointList(scene, ipi.PanoramicCurveInfos.CurveControlPointsInScanCoordinates, Config.ColorParams.GetColor("JawRidgeDefinitionSplineCurveColor"), 
                ImplantPlanningData.ImplantPlanningSplineType, 
                GetTransformationOfRegistrationObjectUsedForPlanning(ipi));
            // A spline needs at least two control points; with fewer the generated object is
            // disposed and the import is skipped.
            if (panoramicCurve == null || panoramicCurve.ControlPointCount < 2)
            {
                panoramicCurve?.Dispose();
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            panoramicCurve.NameShort = ConfigBase.Translation["ImplantPlanningPanoramaCurve"];
            panoramicCurve.VisibilityGroupName = "ImplantPlanningAdditionalItemsVisibilityGroupName";
            panoramicCurve.IsActive = false;
            // The curve is stored hidden and inactive and belongs to the additional-items
            // visibility group.
            panoramicCurve.Visible = false;

            // attach new panoramic curve to implant planning data
            jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve = panoramicCurve;
            // The flag is set together with the curve so the dual-jaw check above sees it on the
            // next import.
            jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable = true;
            return ImportStates.ProceedWithImport;
        }
        /// <summary>
        /// Sets the jaw plane position and front and top axes from the planning file, preferring
        /// scan coordinates over DICOM coordinates, then moves them by the registration
        /// transformation.
        /// </summary>
        private ImportStates ImportJawPlaneInformation(Jaw jaw, Scene scene, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            // sanity check
            if (scene == null || jaw == null || jaw.ImplantPlanningData == null || ipi == null)
            {
                return ImportStates.SkipImportBecauseOfInconsistency;
            }

            // jaw plane was already calculated
            if (jaw.ImplantPlanningData.IsDualJawPlanning)
            {
                // For dual-jaw planning, an import for the lower jaw keeps an already valid plane;
                // an upper-jaw import or an invalid plane is always recalculated.
                if (ipi.JawThatWasUsedForPlanning.Equals(JawType.Lower.ToString().ToLowerInvariant()))
                {
                    if (jaw.ImplantPlanningData.JawPlane.IsValid)
                    {
                        return ImportStates.ProceedWithImport;
                    }
                }
            }
            
            // check which coordinate system the ipi file uses            
            bool? jawPlaneParameterCoordinateSystem = null;
            // Scan coordinates are chosen only when all four scan-coordinate fields are present;
            // DICOM coordinates are the fallback, again requiring all four fields. The left
            // direction must be present but is not used below.
            if (ipi.PatientAxialDirectionInScanCoordinatesSpecified && ipi.PatientLeftDirectionInScanCoordinatesSpecified && ipi.PatientViewDirectionInScanCoordinatesSpecified &&
                ipi.DicomBoundingBoxInScanCoordinatesTransformationFromStandardBoxSpecified)
            {
                jawPlaneParameterCoordinateSystem = true;
            }
            else if (ipi.PatientAxialDirectionInDicomCoordinatesSpecified && ipi.PatientLeftDirectionInDicomCoordinatesSpecified && ipi.PatientViewDirectionInDicomCoordinatesSpecified &&
                ipi.DicomBoundingBoxInDicomCoordinatesTransformationFromStandardBoxSpecified)
            {
                jawPlaneParameterCoordinateSystem = false;
            }
            // If neither set is complete, the jaw plane is left unchanged and the import is
            // skipped.
            if (jawPlaneParameterCoordinateSystem == null)
            {
                return ImportStates.SkipImportBecauseOfInconsistency;
            }


            // The plane position is the standard bounding box origin mapped through the box
            // transformation, i.e. its translation part; a missing matrix defaults to identity,
            // giving the origin.
            jaw.ImplantPlanningData.JawPlanePosition = jawPlaneParameterCoordinateSystem.GetValueOrDefault() ?
                ipi.DicomBoundingBoxInScanCoordinatesTransformationFromStandardBox.GetValueOrDefault(Matrix4.Identity) * Vec3.Zero :
                ipi.DicomBoundingBoxInDicomCoordinatesTransformationFromStandardBox.GetValueOrDefault(Matrix4.Identity) * Vec3.Zero;
            // Front is the patient view direction and top the patient axial direction, taken from
            // the chosen coordinate system.
            jaw.ImplantPlanningData.JawAxisFront = jawPlaneParameterCoordinateSystem.GetValueOrDefault() ? ipi.PatientViewDirectionInScanCoordinates : ipi.PatientViewDirectionInDicomCoordinates;
            jaw.ImplantPlanningData.JawAxisTop = jawPlaneParameterCoordinateSystem.GetValueOrDefault() ? ipi.PatientAxialDirectionInScanCoordinates : ipi.PatientAxialDirectionInDicomCoordinates;

            Matrix4 transformationOfRegistrationObjectUsedForPlanning = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
            // The registration transformation is applied only when it is finite, non-zero and not
            // identity.
            if (!transformationOfRegistrationObjectUsedForPlanning.isNaN_Or_Infinity && !transformationOfRegistrationObjectUsedForPlanning.isZero &&
                !transformationOfRegistrationObjectUsedForPlanning.isIdentity)
            {
                jaw.ImplantPlanningData.JawPlanePosition = transformationOfRegistrationObjectUsedForPlanning * jaw.ImplantPlanningData.JawPlanePosition;
                // The position is transformed as a point, while the axes use the direction part
                // only and are renormalized, so scaling in the matrix does not change their
                // length.
                jaw.ImplantPlanningData.JawAxisFront = transformationOfRegistrationObjectUsedForPlanning.MultDirMatrix(jaw.ImplantPlanningData.JawAxisFront).GetNormalized();
                jaw.ImplantPlanningData.JawAxisTop = transformationOfRegistrationObjectUsedForPlanning.MultDirMatrix(jaw.ImplantPlanningData.JawAxisTop).GetNormalized();
            }
            return ImportStates.ProceedWithImport;
        }

        #endregion

        /// <summary>
        /// Stores the file's bone reduction masks as a read-only collection in the upper-jaw slot
        /// when the planning file is for the upper jaw, and in the lower-jaw slot otherwise. Only
        /// jaw.ImplantPlanningData is null-checked.
        /// </summary>
        public void ImportBoneReductionMaskInformations(Jaw jaw, ImplantPlanningInfoFile.ImplantPlanningInfo ipi)
        {
            ImplantPlanningData ipd = jaw.ImplantPlanningData;
            if(ipd != null && ipi.JawboneInformationSpecified && ipi.JawboneInformation.BoneReductionMaskInformationSpecified)
            {
                if (IsUpperJawIPI(ipi))
                {
                    ipd.UpperJawBoneReductionMasks = ipi.JawboneInformation.BoneReductionMaskInformation.AsReadOnly();
                }
                else
                {
                    ipd.LowerJawBoneReductionMasks = ipi.JawboneInformation.BoneReductionMaskInformation.AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Returns a new list with the states whose planned configs are missing or whose signatures
        /// are invalid, or every state when imprecise is true; the input list is left as it is.
        /// </summary>
        public List<ImportedLibraryStateBase> GetImportedLibrariesWithInconsistencies(List<ImportedLibraryStateBase> allPlannedConfigStates, bool imprecise = false)
        {
            List<ImportedLibraryStateBase> retval = new List<ImportedLibraryStateBase>();
            foreach (var implantConfigState in allPlannedConfigStates)
            {
                if (implantConfigState.PlannedConfigsAreAvailable == false || implantConfigState.PlannedConfigsHaveValidOrNotRequiredSignatures == false || imprecise == true)
                {
                    // HasImpreciseAlignement is overwritten on each returned state, so with
                    // imprecise false it is reset to false on states returned for other reasons.
                    implantConfigState.HasImpreciseAlignement = imprecise;
                    // Only implant library states also register their tooth in the jaw's list of
                    // teeth with inconsistent imported implants.
                    if (implantConfigState is ImportedImplantLibraryState)
                    {
                        implantConfigState.PlannedTooth.Jaw.SurgicalGuideData.TeethWithInconsistentImportedImplants.Add(implantConfigState.PlannedTooth);
                    }
                    retval.Add(implantConfigState);
                }
            }
            return retval;
        }

        /// <summary>
        /// Writes each tooth's number, implant and reconstruction types and its three implant
        /// configs to the console, then the jaw's inconsistency flag, bracketed by start and end
        /// markers.
        /// </summary>
        public void PrintImportedPlanningInformationOnConsoleForDebug(Jaw jaw)
        {
            if (jaw == null || jaw.Teeth == null || jaw.SurgicalGuideData == null)
            {
                return;
            }
            Console.WriteLine("***START: IMPORTED IMPLANT PLANNING INFORMATION OUTPUT DEBUG***");
            foreach (Tooth tooth in jaw.Teeth)
            {
                Console.WriteLine("Tooth number: " + tooth.ToothNumberForDisplay);
                Console.WriteLine("ImplantType: " + tooth.ImplantType.ToString());
                Console.WriteLine("ReconstructionType: " + tooth.ReconstructionType.ToString());
                Console.WriteLine("ImplantForImplantPlanningConfig:");
                // Each config is printed only when both the ImplantConfigs container and the
                // config exist; otherwise a placeholder line is written.
                if (tooth.ImplantConfigs != null && tooth.ImplantConfigs.ImplantForImplantPlanningConfig != null)
                {
                    PrintImplantConfigRelatedInfosOnConsoleForDebug(tooth.ImplantConfigs.ImplantForImplantPlanningConfig);
                }
                else
                {
                    Console.WriteLine("- No valid ImplantForImplantPlanningConfig!");
                }
                Console.WriteLine("StockAbutmentConfig:");
                if (tooth.ImplantConfigs != null && tooth.ImplantConfigs.StockAbutmentConfig != null)
                {
                    PrintImplantConfigRelatedInfosOnConsoleForDebug(tooth.ImplantConfigs.StockAbutmentConfig);
                }
                else
                {
                    Console.WriteLine("- No valid StockAbutmentConfig!");
                }
                Console.WriteLine("AbutmentInterfaceConfig:");
                if (tooth.ImplantConfigs != null && tooth.ImplantConfigs.AbutmentInterfaceConfig != null)
                {
                    PrintImplantConfigRelatedInfosOnConsoleForDebug(tooth.ImplantConfigs.AbutmentInterfaceConfig);
                }
                else
                {
                    Console.WriteLine("- No valid AbutmentInterfaceConfig!");
                }
            }
            Console.WriteLine("InconsistenciesDuringImplantPlanningImportButUserContinued: " + jaw.SurgicalGuideData.InconsistenciesDuringImplantPlanningImportButUserContinued.ToString());
            Console.WriteLine("***END: IMPORTED IMPLANT PLANNING INFORMATION OUTPUT DEBUG***");
        }
        /// <summary>
        /// Prints the selected CAM descriptor, implant ID, connection IDs on one space-separated
        /// line, and the two offsets of one config.
        /// </summary>
        private void PrintImplantConfigRelatedInfosOnConsoleForDebug(ImplantConfig config)
        {
            if (config == null)
            {
                return;
            }
            Console.WriteLine("- CAMDescriptorForSelected: " + config.CAMDescriptorForSelected);
            Console.WriteLine("- SelectedImplantID: " + config.SelectedImplantID);
            Console.Write("- SelectedImplantConnectionIDs: ");
            foreach(string str in config.SelectedImplantConnectionIDs)
            {
                Console.Write(str + " ");
            }
            Console.WriteLine();
            Console.WriteLine("- BoneHeightOffset: " + config.SelectedBoneHeightOffset.ToString());
            Console.WriteLine("- BoneLevelToCatalogOffset: " + config.SelectedBoneLevelToCatalogOffset.ToString());
        }

        /// <summary>
        /// Draws the secondary connection of an implant part in the scene for debugging: two axis
        /// markers and a sphere at the reference point, attached to the part's tooth.
        /// </summary>
        private void ShowAxesOfSecondaryConnectionForImplantPartsDebugging(ToothPart implantPart, ImplantConfig configOfImplantPart)
        {
            // The secondary connection matrix must be present, finite and non-zero, otherwise
            // nothing is drawn.
            if (implantPart == null || configOfImplantPart == null || configOfImplantPart.SelectedMatrixToSecondaryConnection == null ||
                configOfImplantPart.SelectedMatrixToSecondaryConnection.Value.isNaN_Or_Infinity || configOfImplantPart.SelectedMatrixToSecondaryConnection.Value.isZero)
            {
                return;
            }

            // A missing ImplantMatrixOnFileLoad is treated as zero, which throws rather than
            // drawing markers at a meaningless position.
            Matrix4 loadToothPartMatrix = implantPart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Zero;
            if (loadToothPartMatrix.isZero)
            {
                throw new Exception("ImplantMatrixOnFileLoad was zero when trying to show secondary connection axes of implant.");
            }
            Matrix4 secondaryConnectionMatrix = loadToothPartMatrix * implantPart.MatrixToWorld;
            // The reference point is transformed as a point, and both axes only by the direction
            // part of the combined matrix.
            Vec3 startPointOverall = secondaryConnectionMatrix * configOfImplantPart.SelectedSecondaryConnectionReferencePoint;
            Vec3 axisImplantOrientation = secondaryConnectionMatrix.MultDirMatrix(configOfImplantPart.SelectedSecondaryConnectionAxisImplantOrientation);
            Vec3 axisOcclusal = secondaryConnectionMatrix.MultDirMatrix(configOfImplantPart.SelectedSecondaryConnectionAxisOcclusal);
            // Both markers start at the reference point and are half the part's estimated height
            // along the occlusal axis; the point is passed by ref, so the sphere below uses
            // whatever value CreateAxisMarker leaves in it.
            implantPart.Tooth.CreateAxisMarker(axisImplantOrientation, ToothPartType.SecondaryConnectionImplantAxis, ref startPointOverall,
                    implantPart.EstimateHeight(axisOcclusal) / 2, 0.02);
            implantPart.Tooth.CreateAxisMarker(axisOcclusal, ToothPartType.SecondaryConnectionOcclusalAxis, ref startPointOverall,
                implantPart.EstimateHeight(axisOcclusal) / 2, 0.02);
            // The sphere radius is scaled relative to the view maximum, keeping its on-screen size
            // independent of zoom.
            SphereObject probeObj = new SphereObject(implantPart.Scene, startPointOverall, .2) { RadiusRelativeToViewMaximum = 1 };
            ToothPart referencePointMarker = new ToothPart(ToothPartType.SecondaryConnectionReferencePoint, implantPart.Scene);
            referencePointMarker.SetObject3D(probeObj);
            // The marker is excluded from serialization, so it is not saved with the project.
            referencePointMarker.SerializationDisabled = true;
            referencePointMarker.IsAddedToViewer = true;
            referencePointMarker.SetColorAndOpacityByType();
            referencePointMarker.Visible = true;
            implantPart.Tooth.AddPart(referencePointMarker);
            probeObj.Dispose();
        }

        /// <summary>
        /// Compares the sleeve placed on the tooth with the sleeve data in the planning file after
        /// moving the file's data by the registration transformation. Returns true only when every
        /// compared axis differs by less than 1 degree, the reference point by less than 0.01 mm
        /// and the rotation by less than 1 degree.
        /// </summary>
        private bool IsImportedSleeveAtSamePositionAsInPlanning(Tooth tooth, ImplantPlanningInfoFile.ImplantPlanningInfo ipi, ImplantPlanningInfoFile.ImplantInfo implantInfo)
        {
            if(tooth == null || tooth.SurgicalGuideConfiguration == null || tooth.SurgicalGuideConfiguration.Sleeve == null ||
                ipi == null || implantInfo == null || implantInfo.SleeveAndKitInformationSpecified == false)
            {
                return false;
            }

            Sleeve sleeve = tooth.SurgicalGuideConfiguration.Sleeve;
            ImplantPlanningInfoFile.SleeveAndKitInfo ski = implantInfo.SleeveAndKitInformation;
            Vec3? sleeveAxisOcclusal = sleeve.AxisOcclusalInCurrentScene;
            Vec3? sleeveAxisSleeveOrientation = sleeve.AxisAsymmetricInCurrentScene;
            Vec3? sleeveAxisRotationMarker = sleeve.AxisRotationMarkerInCurrentScene;
            Vec3? sleeveReferencePoint = sleeve.ReferencePointInCurrentScene;
            float? sleeveManualRotationAngle = sleeve.ManualRotationAngle;

            // Thresholds are exclusive: a difference exactly equal to 1 degree or 0.01 mm already
            // fails the check.
            double angleThreshold = 1;
            double distanceThresholdMM = 0.01;

            // difference between library data and data of planning may not exceed the 'angleThreshold', 'distanceThresholdMM' parameters
            if ((sleeveAxisOcclusal == null || ski.SleeveAxisOcclusalInScanCoordinatesSpecified != true ||
                Math.Acos(((Vec3)sleeveAxisOcclusal).Dot(GetTransformationOfRegistrationObjectUsedForPlanning(ipi).MultDirMatrix(ski.SleeveAxisOcclusalInScanCoordinates)).Clamp(-1, 1)) *
                    180 / Math.PI >= angleThreshold) ||
                (sleeveAxisSleeveOrientation == null || ski.SleeveAxisSleeveOrientationInScanCoordinatesSpecified != true ||
                Math.Acos(((Vec3)sleeveAxisSleeveOrientation).Dot(GetTransformationOfRegistrationObjectUsedForPlanning(ipi).MultDirMatrix(ski.SleeveAxisSleeveOrientationInScanCoordinates)).Clamp(-1, 1)) *
                    180 / Math.PI >= angleThreshold) ||
                (ski.SleeveRotationMarkerDirectionInScanCoordinatesSpecified && (sleeveAxisRotationMarker == null ||
                Math.Acos(((Vec3)sleeveAxisRotationMarker).Dot(GetTransformationOfRegistrationObjectUsedForPlanning(ipi).MultDirMatrix(ski.SleeveRotationMarkerDirectionInScanCoordinates)).Clamp(-1, 1)) *
                    180 / Math.PI >= angleThreshold)) ||
                (sleeveReferencePoint == null || ski.SleeveReferencePointInScanCoordinatesSpecified != true ||
                ((Vec3)sleeveReferencePoint).distanceTo(GetTransformationOfRegistrationObjectUsedForPlanning(ipi) * ski.SleeveReferencePointInScanCoordinates) >= distanceThresholdMM) ||
                (ski.SleeveRotation != null && (ski.SleeveRotation.Value >= angleThreshold && sleeveManualRotationAngle == null)) || (ski.SleeveRotation == null && sleeveManualRotationAngle != null && (sleeveManualRotationAngle.Value >= angleThreshold)) ||
                (ski.SleeveRotation != null && sleeveManualRotationAngle != null && Math.Abs(sleeveManualRotationAngle.Value - ski.SleeveRotation.Value) >= angleThreshold))
            {
                return false;
            }

            return true;
        }
    }
}
