/*
 * Imports the tooth-model design and the jaw scan recorded in an implant planning info object into
 * a jaw and its scene. CheckForAndPerformToothModelDesignImport uses settings and user dialogs to
 * decide whether the design is imported at all. It first collects planned tooth numbers that have
 * no tooth in the jaw. ImportToothModelDesign then either reuses a tooth model that the project
 * already loaded or loads one through the supplied delegate via ImportToothModel, and afterwards
 * margin curves are moved by the same registration matrix. Failed loads are grouped by library
 * name, so the user can cancel, continue, or strip tooth-model parts.
 * LoadUsedJawScanAndRegistrationObject separately finds the planned jaw's scan or jawbone mesh,
 * asks for missing files, may load a separate registration object, and updates surgical guide
 * data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using static DentalData.Config;
using ImplantPlanningInfoFile;

/// <summary>
/// This class manages the import of an ImplantPlanningInformation file
/// </summary>
namespace DentalHelperLib
{
    /// <summary>
    /// Main class of ImplantPlanningInformationImportManager
    /// </summary>
    public partial class ImplantPlanningInformationImportManager
    {
        /// <summary>
        /// Check if ImplantPlanningInformation information is available and import the planned tooth model design.
        /// </summary>
        public ImportStates CheckForAndPerformToothModelDesignImport(Jaw jaw, Scene scene, ImplantPlanningInfo ipi,
            // Pointer/delegate to the function that loads and places the tooth model.
            LoadToothModelForToothDelegate pointerToLoadToothmodelProcessor, bool skipToothModelImport = true)
        {
            // With no design info in either coordinate system there is nothing to import here, so
            // the caller is told to go on with the rest of the import.
            if (!ipi.ToothModelDesignInfoInScanCoordinatesSpecified && !ipi.ToothModelDesignInfoInInDicomCoordinatesSpecified)
            {
                return ImportStates.ProceedWithImport;
            }
            // Because the parameter defaults to true, the design import only runs when a caller
            // passes false explicitly.
            if (skipToothModelImport)
            {
                return ImportStates.ProceedWithImport;
            }
            // This is a three-state setting, where null means not configured; it is resolved below
            // depending on whether the project already brought tooth models along.
            bool? DentalProjectLoadToothModelsPreferForImmediateLoad = ApplicationSettings.DentalProjectLoadToothModelsPreferForImmediateLoad;
            // Only a case-insensitive match with the upper jaw name selects the upper teeth; any
            // other value, including null, selects the lower teeth.
            bool designInfoAvailableForUpperJaw = string.Equals(ipi.JawThatWasUsedForPlanning, JawType.Upper.ToString(), StringComparison.OrdinalIgnoreCase);
            // Collects the tooth or pontic models that the project file reader loaded
            // automatically for the planned jaw's teeth, and drops teeth that have none.
            List<ToothPart> DentalProjectLoadToothModels =
                (from tp in
                    (from t in (designInfoAvailableForUpperJaw ? jaw.UpperTeeth : jaw.LowerTeeth)
                        select DentalProjectImporter.GetToothModelOrPonticModelThatWasLoadedAutomaticallyByDentalProjectFileReader(t))
                    where tp != null select tp).ToList();
            // An unset preference becomes true when at least one project model exists. With no
            // project models it stays null, and ImportToothModelDesign later falls back to the
            // setting and then to true.
            if (DentalProjectLoadToothModelsPreferForImmediateLoad != false && DentalProjectLoadToothModels.Count > 0 && DentalProjectLoadToothModelsPreferForImmediateLoad == null)
            {
                DentalProjectLoadToothModelsPreferForImmediateLoad = true; // Set the default value to true
            }

            ImportStates importState = ImportStates.PerformToothModelDesignImport;
            // Null when the planning info lacks the design info for its registration state.
            // Otherwise it holds the tooth numbers of planned models that have no matching tooth
            // in the jaw.
            List<int> missedToothNumbersInJawForPlannedToothModels = GetMissedTeethInJawForPlannedToothModels(jaw, ipi);
            // When project models are preferred, a planned tooth number that already has an
            // automatically loaded model is no longer treated as missed, so the user is not asked
            // about it.
            if (DentalProjectLoadToothModelsPreferForImmediateLoad == true && missedToothNumbersInJawForPlannedToothModels != null && missedToothNumbersInJawForPlannedToothModels.Count > 0 && DentalProjectLoadToothModels.Count > 0)
            {
                missedToothNumbersInJawForPlannedToothModels.RemoveAll(tn =>
                    DentalProjectLoadToothModels.Any(tp =>
                    tp.Tooth != null && tp.Tooth.ToothNumber == tn));
            }
            // The dialog's answer replaces the state. If nothing is missed, the state stays
            // PerformToothModelDesignImport.
            if (missedToothNumbersInJawForPlannedToothModels != null && missedToothNumbersInJawForPlannedToothModels.Count > 0)
            {
                importState = ImplantPlanningInformationImportManagerGUI.ShowMissedTeethInJawForPlannedToothModelsAndAskForProceeding(missedToothNumbersInJawForPlannedToothModels);
            }

            List<MissingToothModelLibrary> missingToothModelLibraryList = null;
            List<string> teethWithToothModelsAndModifiedShapeInPlanning = null;
            switch (importState)
            {
                // The missed list is passed on so those tooth numbers are skipped. The ref list is
                // created by ImportToothModel only when some model's shape differs from the plan.
                case ImportStates.PerformToothModelDesignImport:
                    missingToothModelLibraryList = ImportToothModelDesign(jaw, scene, ipi,
                        missedToothNumbersInJawForPlannedToothModels, ref teethWithToothModelsAndModifiedShapeInPlanning, pointerToLoadToothmodelProcessor, DentalProjectLoadToothModelsPreferForImmediateLoad);
                    // Margin curves are moved with the same registration matrix as the tooth
                    // models, and only after the design was imported.
                    UpdateImportedPreparationMarginsIfExisting(jaw, ipi);
                    break;
                case ImportStates.SkipToothModelDesignImport:
                    // Skipping the design returns ProceedWithImport at once, so neither the
                    // missing-library dialog nor the shape notification is shown.
                    return ImportStates.ProceedWithImport;
                default:
                    // Any other state throws only while a debugger is attached. Otherwise nothing
                    // is imported and the state is returned unchanged at the end.
                    if (Debugger.IsAttached) throw new Exception("No valid import state.");
                    break;
            }

            // The list stays null after an unexpected state, so this block only runs after a real
            // design import that had failures.
            if (missingToothModelLibraryList != null && missingToothModelLibraryList.Count > 0)
            {
                // Ask user how to continue.
                importState = ImplantPlanningInformationImportManagerGUI.ShowInformationAboutMissingToothModelLibrariesAndAskUserHowToProceed(missingToothModelLibraryList);
                switch (importState)
                {
                    // Nothing is done here; the cancel state is returned to the caller as it is.
                    case ImportStates.CancelImportAndCloseProject:
                        break;
                    case ImportStates.ProceedWithImport:
                        // nothing to do here.
                        break;
                    // Removes every part of a tooth-model type from each tooth listed under a
                    // missing library, whether that part came from the planning or from the
                    // project.
                    case ImportStates.ProceedWithImportButSkipToothModelImport:
                        // For every tooth remove possible tooth model part
                        foreach (MissingToothModelLibrary missingToothModelLibrary in missingToothModelLibraryList)
                        {
                            foreach (Tooth tooth in missingToothModelLibrary.TeethWithAffectedToothModelLibrary)
                            {
                                // The designinfo contains a tooth number where no tooth library is available, so the tooth model should also be skipped.
                                foreach (ToothPart tp in tooth.GetPartsOfTypes(ToothPartTypeCollection.ToothModelToothPartTypes))
                                {
                                    tp.RemovePart();
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            // Because of the state check, the notification is skipped whenever the missing-library
            // dialog replaced the state, even if the user chose to proceed.
            if (importState == ImportStates.PerformToothModelDesignImport && teethWithToothModelsAndModifiedShapeInPlanning != null && teethWithToothModelsAndModifiedShapeInPlanning.Count > 0)
            {
                ImplantPlanningInformationImportManagerGUI.ShowNotificationAboutToothModelsWithModifiedShape(teethWithToothModelsAndModifiedShapeInPlanning);
            }
            // Callers can get PerformToothModelDesignImport back, not only ProceedWithImport, when
            // the design was imported without any missing libraries.
            return importState;
        }

        /// <summary>
        /// Import and use the available tooth model design from the ImplantPlanningInformation information.
        /// </summary>
        public List<MissingToothModelLibrary> ImportToothModelDesign(Jaw jaw, Scene scene, ImplantPlanningInfo ipi,
            List<int> missedToothNumbersInJawForPlannedToothModels, ref List<string> teethWithToothModelsAndModifiedShapeInPlanning,
            // Pointer/delegate to the function that loads and places the tooth model.
            LoadToothModelForToothDelegate pointerToLoadToothmodelProcessor,
            bool? DentalProjectLoadToothModelsPreferForImmediateLoad)
        {
            // Get the design info that was planned in an ImplantPlanningInformation session. Prefer tooth models that were loaded previously with the project.
            if (jaw == null || scene == null || ipi == null || ipi.DicomRegistrationInformation == null
                || (ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable && ipi.ToothModelDesignInfoInScanCoordinates == null)
                || (!ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable && ipi.ToothModelDesignInfoInInDicomCoordinates == null || missedToothNumbersInJawForPlannedToothModels == null))
            {
                // Returns null rather than an empty list when inputs are absent or the design info
                // for the current registration state is missing. Since && binds tighter than ||, a
                // null missed list on its own also ends here.
                return null;
            }
            Matrix4 registrationMatrix;
            // An acceptable DICOM registration selects the scan-coordinate design, otherwise the
            // DICOM-coordinate design. GetMissedTeethInJawForPlannedToothModels makes the same
            // choice, so both work on one list of placed models.
            DesignInfoFileXML.DesignInfo DesignInfoUsedForPlanning = ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable
                ? ipi.ToothModelDesignInfoInScanCoordinates
                : ipi.ToothModelDesignInfoInInDicomCoordinates;
            registrationMatrix = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
            // When a precise registration in scan coordinates already exists, or when the
            // registration matrix is unusable (NaN, infinite or zero), the identity is used so
            // placements are taken as stored.
            if (jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates == true || registrationMatrix.isNaN_Or_Infinity || registrationMatrix.isZero)
            {
                registrationMatrix = Matrix4.Identity;
            }

            List<MissingToothModelLibrary> missingToothModelLibraries = new List<MissingToothModelLibrary>();
            // Each placed model either reuses a project model, loads a new one, or is recorded as
            // failing under its library name. Models whose tooth number is in the missed list are
            // ignored.
            foreach (DesignInfoFileXML.ToothModel tm in DesignInfoUsedForPlanning.PlacedToothModels)
            {
                if (!missedToothNumbersInJawForPlannedToothModels.Contains(tm.ToothLibraryToothNumberFDI))
                {
                    Tooth toothWithToothModelInPlanning = jaw.Teeth.Find(delegate (Tooth t) { return t.ToothNumber == tm.ToothLibraryToothNumberFDI; });
                    // The preference resolves in this order: the passed value, then the
                    // application setting, then true.
                    if (toothWithToothModelInPlanning != null && 
                        (DentalProjectLoadToothModelsPreferForImmediateLoad ?? ApplicationSettings.DentalProjectLoadToothModelsPreferForImmediateLoad ?? true))
                    {
                        ToothPart toothModelImportedPreviously = DentalProjectImporter.GetToothModelOrPonticModelThatWasLoadedAutomaticallyByDentalProjectFileReader(toothWithToothModelInPlanning);
                        if (toothModelImportedPreviously != null)
                        {
                            // The reused model is moved by post-multiplying the registration
                            // matrix onto its current matrix, and no new model is loaded for this
                            // tooth.
                            toothModelImportedPreviously.MatrixToWorld *= registrationMatrix;
                            ErrorReporting.AddSessionEvent("ImplantPlanningInformationImport.ImportToothModelPrefersPreviouslyLoadedToothModelFromDentalProject(ToothNumber=" + toothWithToothModelInPlanning.ToothNumber
                                + ",Type=\"" + toothModelImportedPreviously.PartType + "\", FileName=\"" + toothModelImportedPreviously.FileName + "\")");
                            continue;
                        }
                    }
                    // ImportToothModel also returns false when the loaded file's hash does not
                    // match the plan. In that case the model stays attached to the tooth, but the
                    // tooth is still listed here.
                    if (!ImportToothModel(tm, toothWithToothModelInPlanning, scene, registrationMatrix, ref teethWithToothModelsAndModifiedShapeInPlanning, pointerToLoadToothmodelProcessor))
                    {
                        // Handle import errors.
                        bool genericExceptionForToothModelImportMustBeCreated = true;
                        // Failures are grouped by library name. Example: two failed teeth from the
                        // same library give one entry holding both teeth, not two entries.
                        foreach (var mtml in missingToothModelLibraries)
                        {
                            if (mtml.AffectedToothModelLibraryName.Equals(tm.ToothLibraryName))
                            {
                                mtml.TeethWithAffectedToothModelLibrary.Add(toothWithToothModelInPlanning);
                                genericExceptionForToothModelImportMustBeCreated = false;
                                break;
                            }
                        }
                        if (genericExceptionForToothModelImportMustBeCreated)
                        {
                            // Old projects/Preparations might have saved a wrong absolute path; translate it to a library path.
                            ToothModelRelativeFileNameFixMissingWrongAbsolutePathIfNeccesary(ref tm.ToothModelRelativeFilename);

                            MissingToothModelLibrary mtm = new MissingToothModelLibrary(toothWithToothModelInPlanning, tm.ToothLibraryName, tm.ToothModelRelativeFilename);
                            missingToothModelLibraries.Add(mtm);
                        }
                    }
                }
            }
            // An empty list means every model that was not skipped was either reused or loaded
            // with a matching hash.
            return missingToothModelLibraries;
        }

        /// <summary>
        /// Moves each margin curve of the planned jaw's teeth by the registration matrix. Unlike
        /// ImportToothModelDesign, an unusable matrix leaves the margins untouched instead of
        /// falling back to identity, and a precise scan-coordinate registration skips the move
        /// entirely.
        /// </summary>
        private void UpdateImportedPreparationMarginsIfExisting(Jaw jaw, ImplantPlanningInfo ipi)
        {
            if (jaw == null || ipi == null
                || jaw.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates == true)
            {
                return;
            }
            Matrix4 registrationMatrix = GetTransformationOfRegistrationObjectUsedForPlanning(ipi);
            if (registrationMatrix.isNaN_Or_Infinity || registrationMatrix.isZero)
            {
                return;
            }

            // Uses the same case-insensitive jaw selection as
            // CheckForAndPerformToothModelDesignImport.
            List<Tooth> teethOfInterest = string.Equals(ipi.JawThatWasUsedForPlanning, JawType.Upper.ToString(), StringComparison.OrdinalIgnoreCase)
                ? jaw.UpperTeeth
                : jaw.LowerTeeth;
            foreach (Tooth tooth in teethOfInterest)
            {
                // Teeth without a margin curve are passed over.
                ToothPart tp = tooth[ToothPartType.MarginCurve];
                if (tp != null)
                {
                    tp.MatrixToWorld *= registrationMatrix;
                }
            }
        }

        /// <summary>
        /// Check the relative filename for the path and try to translate accordingly if necessary.
        /// </summary>
        private static bool? ToothModelRelativeFileNameFixMissingWrongAbsolutePathIfNeccesary(ref string ToothModelRelativeFilename)
        {
            // Returns null when nothing was changed, true when the path was rewritten, and false
            // when a rooted path to a missing file could not be mapped. On null or false the ref
            // argument keeps its value, and blank input is left as it is.
            if (string.IsNullOrWhiteSpace(ToothModelRelativeFilename))
            {
                return null;
            }
            // Relative paths are returned unchanged; only rooted paths are examined.
            if (Path.IsPathRooted(ToothModelRelativeFilename))
            {
                string ToothModelNewAbsoluteFileName = ToothModelRelativeFilename;
                // A rooted path to an existing file is kept as it is and only logged.
                if (!File.Exists(ToothModelNewAbsoluteFileName))
                {
                    // 26.10.2021: It may be possible that an absolute path was previously saved wrongly into the project file.
                    if (!ApplicationSettings.LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref ToothModelNewAbsoluteFileName))
                    {
                        // Fallback when the settings translation fails: the path is cut at the
                        // last teeth library folder, or else the pontics folder. Example:
                        // X:\old\library\teeth\a.stl keeps \teeth\a.stl, because the offset skips
                        // only the \library part.
                        int indexOfStandardLibraryTeethFolder = ToothModelNewAbsoluteFileName.LastIndexOf(@"\library\teeth\", StringComparison.OrdinalIgnoreCase);
                        if (indexOfStandardLibraryTeethFolder < 0)
                        {
                            indexOfStandardLibraryTeethFolder = ToothModelNewAbsoluteFileName.LastIndexOf(@"\library\pontics\", StringComparison.OrdinalIgnoreCase);
                        }
                        if (indexOfStandardLibraryTeethFolder < 0)
                        {
                            // This should not happen...
                            ErrorReporting.AddSessionEvent("ImportImplantPlanningToothModelRelativeFileNameIsAbsoluteAndNotALibraryPathError(ToothModelRelativeFilename=" +
                                ToothModelRelativeFilename + ")");
                            return false;
                        }
                        // The kept suffix starts with its backslash and is joined to LibDir by
                        // plain string concatenation.
                        ToothModelNewAbsoluteFileName = ApplicationSettings.LibDir + ToothModelNewAbsoluteFileName.Substring(indexOfStandardLibraryTeethFolder + @"\library".Length);
                    }
                    // The rebuilt absolute path is turned into a path relative to LibDir;
                    // ImportToothModel later combines it with LibDir again.
                    if (!ApplicationSettings.LibDir_MakePathRelativeTo(ref ToothModelNewAbsoluteFileName))
                    {
                        ErrorReporting.AddSessionEvent("ImportImplantPlanningToothModelRelativeFileNameIsAbsoluteAndNotALibraryPathError(ToothModelRelativeFilename=" +
                            ToothModelRelativeFilename + ")");
                        return false;
                    }
                    ErrorReporting.AddSessionEvent("ImportImplantPlanningToothModelRelativeFileNameIsAbsoluteAndNotALibraryPathRepairedWarning(ToothModelRelativeFilenameOld=" +
                        ToothModelRelativeFilename + ", ToothModelRelativeFilenameNew=" + ToothModelNewAbsoluteFileName + ")");
                    // The caller's string is replaced only on success.
                    ToothModelRelativeFilename = ToothModelNewAbsoluteFileName;
                    return true;
                }
                else
                {
                    ErrorReporting.AddSessionEvent("ImportImplantPlanningTootToothModelRelativeFileNameIsAbsoluteAndWillBeUsedDirectlyWarning(ToothModelRelativeFilename=" +
                        ToothModelRelativeFilename + ")");
                }
            }
            return null; // no change
        }

        /// <summary>
        /// Loads one planned tooth model through the delegate and attaches it to the tooth. It
        /// places the model with the planned matrix times the registration matrix, bakes that
        /// transform into the mesh and records metadata. Returns true only when a model was loaded
        /// and its file hash matches the plan; after a hash mismatch the model stays attached but
        /// false is returned. A freeform edit or a bounding-box mismatch adds the tooth's display
        /// number to the ref list.
        /// </summary>
        private bool ImportToothModel(DesignInfoFileXML.ToothModel toothModel, Tooth tooth, Scene scene, Matrix4 transformationRegistrationObject, ref List<string> teethWithToothModelsAndModifiedShapeInPlanning,
            // Pointer/delegate to the function that loads and places the tooth model.
            LoadToothModelForToothDelegate pointerToLoadToothmodelProcessor)
        {
            // A missing placement matrix or an unusable registration matrix rejects the model
            // before any file is touched.
            if (toothModel == null || tooth == null || pointerToLoadToothmodelProcessor == null || scene == null
                    || !toothModel.ToothModelMatrixSpecified || transformationRegistrationObject.isNaN_Or_Infinity || transformationRegistrationObject.isZero)
            {
                return false;
            }

            // Starts true so that a loaded model with a matching hash returns true; every failing
            // branch sets it to false.
            bool toothModelFileHashIsValid = true;
            try
            {
                if (string.IsNullOrWhiteSpace(toothModel.ToothModelRelativeFilename))
                {
                    return false;
                }
                // Old projects/PlanningInfoFiles might have saved a wrong absolute path; translate it to a library path.
                ToothModelRelativeFileNameFixMissingWrongAbsolutePathIfNeccesary(ref toothModel.ToothModelRelativeFilename);
                string ToothModelAbsoluteFileName = Alphaleonis.Win32.Filesystem.Path.Combine(ApplicationSettings.LibDir, toothModel.ToothModelRelativeFilename);
                if (!File.Exists(ToothModelAbsoluteFileName))
                {
                    ErrorReporting.AddSessionEvent("ImportImplantPlanningInformation.ImportToothModelLibraryFileMissing(FileName=" + ToothModelAbsoluteFileName + "\")");
                    return false;
                }

                // A null result from the delegate makes the method return false without throwing.
                ToothPart ImportedToothModel = pointerToLoadToothmodelProcessor(tooth, scene, ToothModelAbsoluteFileName);
                if (ImportedToothModel != null)
                {
                    // The hash is computed from the file and stored in the mesh data, then read
                    // back, so the comparison uses the stored form.
                    ImportedToothModel.SetMeshData_HashSHAFromFile(ToothModelAbsoluteFileName, "ToothModelFileHashSHA", true);
                    string ToothModelFilenameHashSHA = string.Empty;
                    ImportedToothModel.GetMeshData_HashSHAFromFile("ToothModelFileHashSHA", out ToothModelFilenameHashSHA);
                    // With no recorded hash or a different one, the model can only be accepted
                    // through the shorter-hash check below.
                    if (!toothModel.ToothModelFilenameHashSHASpecified || toothModel.ToothModelFilenameHashSHA != ToothModelFilenameHashSHA)
                    {
                        // A recorded hash shorter than the freshly computed one is recomputed with
                        // HashFromFileOnLoad_ComputeNow and accepted if it equals that result. Any
                        // other mismatch marks the file as invalid.
                        if (!string.IsNullOrWhiteSpace(toothModel.ToothModelFilenameHashSHA) && !string.IsNullOrWhiteSpace(ToothModelFilenameHashSHA)
                            && toothModel.ToothModelFilenameHashSHA.Length < ToothModelFilenameHashSHA.Length && ToothPart.HashFromFileOnLoad_ComputeNow(ImportedToothModel.FileName) == toothModel.ToothModelFilenameHashSHA)
                        {
                            toothModelFileHashIsValid = true; // An older, shorter hash was stored, but it matches the file.
                            Trace.WriteLine("Warning: ImportToothModel Found SHA1 hash instead of SHA256 hash but the hash is correctly, i.e. it is accepted for file " + ToothModelAbsoluteFileName);
                        }
                        else
                        {
                            toothModelFileHashIsValid = false;
                        }
                    }

                    // The part is added whatever the hash result was.
                    tooth.AddPart(ImportedToothModel);
                    ImportedToothModel.UpdateShortName();

                    ErrorReporting.AddSessionEvent("ImportImplantPlanningInformation.ImportToothModelDone(Name=" + ImportedToothModel.Name +
                        ", FileName=" + ToothModelAbsoluteFileName + ", IsValid=" + toothModelFileHashIsValid + ")");
                    // Order matters: the planned placement is applied first and the registration
                    // transform after it, and the product is post-multiplied onto the part's
                    // current matrix.
                    Matrix4 toothModelMatrix = toothModel.ToothModelMatrix.Value * transformationRegistrationObject;
                    ImportedToothModel.MatrixToWorld *= toothModelMatrix;
                    // Store the position and orientation of the tooth model before the margins were modified using the MetaData.
                    ImportedToothModel.SetMeshData_Matrix4("ToothModelInitialMatrix", Matrix4.Identity); // Identity because we already apply the matrix.
                    ImportedToothModel.SetMeshData_OBox3("ToothModelInitialOBox3", ImportedToothModel.BoundingBoxO_XY);
                    ImportedToothModel.SetMeshData_Double("ToothModelInitialExtendsX", ImportedToothModel.BoundingBox.Extends.GetX());
                    ImportedToothModel.SetMeshData_Double("ToothModelInitialExtendsY", ImportedToothModel.BoundingBox.Extends.GetY());
                    ImportedToothModel.SetMeshData_Double("ToothModelInitialExtendsZ", ImportedToothModel.BoundingBox.Extends.GetZ());

                    // Store the ToothModelFileName (absolute or relative library path).
                    ImportedToothModel.SetMeshData_String("ToothModelFileName", ImportedToothModel.FileName);
                    // Bakes the world matrix into the vertices, which is why the initial matrix
                    // stored above is identity.
                    ImportedToothModel.ApplyTransformationToMesh();
                    // A negative 3x3 determinant means the placement mirrors the model, which
                    // reverses triangle winding. Inverting the mesh orientation restores
                    // consistent facing.
                    if (toothModel.ToothModelMatrix.Value.Det3 < 0)
                    {
                        ImportedToothModel.InvertMeshOrientation();
                    }
                    ImportedToothModel.SetColorAndOpacityByType();
                    // The occlusal and mesial axes are the images of the Z and X axes under the
                    // placement matrix, normalized.
                    ImportedToothModel.AxisOcclusal = toothModelMatrix.MultDirMatrix(Vec3.AxisZ).GetNormalized();
                    ImportedToothModel.AxisMesial = toothModelMatrix.MultDirMatrix(Vec3.AxisX).GetNormalized();
                    ImportedToothModel.SetMeshData_Direction("OcclusalDirection", ImportedToothModel.AxisOcclusal);
                    ImportedToothModel.SetMeshData_Direction("MesialDirection", ImportedToothModel.AxisMesial);
                    bool boundingBoxImportedToothModelMatchesBoundingBoxInDesignInfo;
                    {
                       var bboxLoadedMeshOrientedOccl_Mesial = ImportedToothModel.GetBoundingBoxO_XY(ImportedToothModel.AxisOcclusal, ImportedToothModel.AxisMesial);
                        // The design's box is moved by the registration matrix first, so both
                        // boxes are compared in the same frame.
                        var bboxDesignInfoOrientedOccl_Mesial = toothModel.ToothModelOBox3.Value.GetOBox3().GetTransformed(transformationRegistrationObject);
                        // The centers and all three axes must agree within 0.01 for the boxes to
                        // count as matching.
                        double minDistMetric = 0.01;
                        boundingBoxImportedToothModelMatchesBoundingBoxInDesignInfo = bboxLoadedMeshOrientedOccl_Mesial.Center.isEqual(bboxDesignInfoOrientedOccl_Mesial.Center, minDistMetric) &&
                                bboxLoadedMeshOrientedOccl_Mesial.GetAxis(0).isEqual(bboxDesignInfoOrientedOccl_Mesial.GetAxis(0), minDistMetric) &&
                                bboxLoadedMeshOrientedOccl_Mesial.GetAxis(1).isEqual(bboxDesignInfoOrientedOccl_Mesial.GetAxis(1), minDistMetric) &&
                                bboxLoadedMeshOrientedOccl_Mesial.GetAxis(2).isEqual(bboxDesignInfoOrientedOccl_Mesial.GetAxis(2), minDistMetric);
                    }
                    // Either a freeform edit in the planning or a box mismatch reports the tooth
                    // as having a modified shape; the list is created on first use.
                    if (toothModel.WasFreeformApplied.Value || !boundingBoxImportedToothModelMatchesBoundingBoxInDesignInfo)
                    {
                        if (teethWithToothModelsAndModifiedShapeInPlanning == null)
                        {
                            teethWithToothModelsAndModifiedShapeInPlanning = new List<string>();
                        }
                        teethWithToothModelsAndModifiedShapeInPlanning.Add(tooth.ToothNumberForDisplay);
                    }
                }
                else
                {
                    // The delegate returned no part, so nothing is attached and false is returned.
                    toothModelFileHashIsValid = false;
                }
            }
            catch (FileNotFoundException fnf)
            {
                // File-not-found and locked-library errors are reported with a dialog. Any other
                // exception is reported without one, and every exception path returns false.
                ErrorReporting.HandleException(new Exception("ImportToothModel failed ToothModelRelativeFilename=" + toothModel.ToothModelRelativeFilename, fnf), showDialog: true);
                toothModelFileHashIsValid = false;
            }
            catch (ToothLibraryLockedException tle)
            {
                // This might not be required here, but cannot hurt.
                ErrorReporting.HandleException(new Exception("ImportToothModel failed ToothModelRelativeFilename=" + toothModel.ToothModelRelativeFilename, tle), showDialog: true);
                toothModelFileHashIsValid = false;
            }
            catch (Exception exc)
            {
                ErrorReporting.HandleException(new Exception("ImportToothModel crash for ToothModelRelativeFilename=" + toothModel.ToothModelRelativeFilename, exc), showDialog: false);
                toothModelFileHashIsValid = false;
            }
            return toothModelFileHashIsValid;
        }

        /// <summary>
        /// Some ImplantPlanningInfo information may refer to a tooth model of a tooth that is missing in the jaw.
        /// Returns the tooth numbers of these tooth models.
        /// </summary>
        private List<int> GetMissedTeethInJawForPlannedToothModels(Jaw jaw, ImplantPlanningInfo ipi)
        {
            // Returns null under the same conditions that make ImportToothModelDesign return null,
            // apart from the missed-list check, so the caller's null checks skip both the dialog
            // and the filtering.
            if (jaw == null || ipi == null || ipi.DicomRegistrationInformation == null
                || (ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable && ipi.ToothModelDesignInfoInScanCoordinates == null)
                || !ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable && ipi.ToothModelDesignInfoInInDicomCoordinates == null)
            {
                return null;
            }
            DesignInfoFileXML.DesignInfo DesignInfoUsedForPlanning = ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable
                ? ipi.ToothModelDesignInfoInScanCoordinates
                : ipi.ToothModelDesignInfoInInDicomCoordinates;
            List<int> missedToothNumbersInJawForPlannedToothModels = new List<int>();
            // One number is added for each placed model without a jaw tooth, so the same number
            // appears twice if the design lists it twice.
            foreach (DesignInfoFileXML.ToothModel tm in DesignInfoUsedForPlanning.PlacedToothModels)
            {
                if (jaw.Teeth.Find(delegate (Tooth t) { return t.ToothNumber == tm.ToothLibraryToothNumberFDI; }) == null)
                {
                    missedToothNumbersInJawForPlannedToothModels.Add(tm.ToothLibraryToothNumberFDI);
                }
            }
            return missedToothNumbersInJawForPlannedToothModels;
        }

        /// <summary>
        /// Call all function that load the loaded jaw scan, dicom registration information, (...)
        /// </summary>
        public ImportStates LoadUsedJawScanAndRegistrationObject(Jaw jaw, Scene scene, ImplantPlanningInfo ipi, bool isDualJawGuideDesignRequested)
        {
            // Missing tooth information or registration data cancels the whole import instead of
            // skipping only this step.
            if (jaw == null || ipi == null || ipi.DicomRegistrationInformation == null ||
                ipi.GeneralToothInformation == null || ipi.GeneralToothInformation.Count == 0 || ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects == null)
            {
                return ImportStates.CancelImportAndCloseProject;
            }

            ToothPart upOrLowerJawScanOfPlannedJaw = null;
            // Bone-supported guides without a precise registration use the jawbone mesh instead of
            // a scan. The jaw comparison here is case-sensitive against the lower-case upper-jaw
            // name.
            if (ipi.DicomRegistrationInformation.AllowBoneSupportedGuideWithoutPerformedAndPreciseRegistration == true)
            { // if this is no tooth-, but a bone-supported guide type, we try to access the jawbone mesh instead of jaw scan
                upOrLowerJawScanOfPlannedJaw = jaw.AllPartsOfType(ToothPartType.Jawbone, ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant())).FirstOrDefault();
                if (upOrLowerJawScanOfPlannedJaw == null)
                {
                    ErrorReporting.AddSessionEvent("Error: jawbone mesh was not found in scene"); // these data must have been loaded by integrity check
                    return ImportStates.CancelImportAndCloseProject;
                }
                else // remove unsegmented upper/lower jaw scan from "MissingMeshes" list
                {
                    RemoveUnsegmentedFromMissingMeshes(jaw, ipi);
                }
            }
            else 
            { // in all other cases get planned jaw scan for guide (based on jaw information pattern recognition)
                upOrLowerJawScanOfPlannedJaw = GetRequiredJawScanThatBelongsToPlannedJaw(jaw, scene, ipi);
            }

            // Loops until a part is available or the user picks option 1 in the missing-scan
            // dialog, which cancels; a null from the load dialog shows the options again.
            while (upOrLowerJawScanOfPlannedJaw == null)
            { // The required file was skipped or not found, but it is required --> ask the user
                if (ImplantPlanningInformationImportManagerGUI.ShowMissingJawScanOptions() == 1)
                {
                    return ImportStates.CancelImportAndCloseProject;
                }
                upOrLowerJawScanOfPlannedJaw = ImplantPlanningInformationImportManagerGUI.ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(scene, jaw,
                            ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant()) ? "LoadUpperjawMesh" : "LoadLowerjawMesh",
                            ConfigBase.Translation[ToothPartType.Unsegmented.ToString()], ToothPartType.Unsegmented);
            }
            // A jawbone mesh keeps its position. Only scans are repositioned, either from the
            // planning info or by the tilt project matrix, as the setting selects.
            if (upOrLowerJawScanOfPlannedJaw.PartType != ToothPartType.Jawbone)
            {
                UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix(jaw, upOrLowerJawScanOfPlannedJaw, ipi,
                    ApplicationSettings.DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix);
            }
            AddToothPartToTeeth(jaw, upOrLowerJawScanOfPlannedJaw, ipi);
            SetAxisOcclusalOfLoadedPartBasedOnIPIFileIfRequired(upOrLowerJawScanOfPlannedJaw, ipi);

            // Once loaded, the part is removed from the jaw's missing meshes and made visible.
            jaw.RemoveMissingMesh(upOrLowerJawScanOfPlannedJaw);
            upOrLowerJawScanOfPlannedJaw.IsAddedToViewer = true; // make it visible
            // OK: upOrLowerJawScanOfPlannedJaw was loaded successfully
            ToothPart dicomRegistrationObject = null;
            string voxelFileHashOfMissingRegistrationObject = string.Empty;
            // A separate registration object is only sought for tooth-supported guides whose
            // loaded scan is not itself the registration object. The out hash labels the load
            // dialog and the log messages.
            if (ipi.DicomRegistrationInformation.AllowBoneSupportedGuideWithoutPerformedAndPreciseRegistration != true && !IsToothPartAlsoRegistrationObject(upOrLowerJawScanOfPlannedJaw, ipi))
            { // Verify that the loaded jaw scan is also the registration object Only required if it is a tooth-supported guide without performed dicom registration
                dicomRegistrationObject = TryToLoadRegistrationObject(jaw, scene, ipi, out voxelFileHashOfMissingRegistrationObject);
                if (dicomRegistrationObject == null) // automatic loading was not possible
                {
                    while (true)
                    {
                        // Option 0 opens a load dialog; any other choice logs the skip and
                        // continues without a registration object.
                        if (ImplantPlanningInformationImportManagerGUI.ShowMissingRegistrationObjectOptions() == 0)
                        {
                            dicomRegistrationObject = ImplantPlanningInformationImportManagerGUI.ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(scene, jaw,
                                ConfigBase.Translation["ImplantPlanningInformationImport.MissingMesh.Header"],
                                ConfigBase.Translation[ToothPartType.DentalRegistrationObject.ToString()] + " (" + voxelFileHashOfMissingRegistrationObject + ")",
                                ToothPartType.DentalRegistrationObject);
                            // Only a part recognised as the registration object is kept. A wrong
                            // file is disposed, a notice is shown, and the options appear again.
                            if (IsToothPartAlsoRegistrationObject(dicomRegistrationObject, ipi))
                            {
                                UpdatePositionOfRegistrationObjectBasedOnImplantPlanningInfoOrTiltProjectMatrix(jaw, dicomRegistrationObject, ipi, 
                                    ApplicationSettings.DentalProjectLoadMissingMeshesWillApplyTiltProjectMatrix);
                                dicomRegistrationObject.IsAddedToViewer = true;
                                break;
                            }
                            else
                            {
                                if (dicomRegistrationObject != null)
                                {
                                    dicomRegistrationObject.Dispose(); dicomRegistrationObject = null;
                                }
                                ImplantPlanningInformationImportManagerGUI.ShowExoNotificationAboutDifferenceBetweenJawScanAndDicomRegistrationObject();
                                continue;
                            }
                        }
                        else
                        {
                            ErrorReporting.AddSessionEvent("Import implant planning information: registration mesh was not loaded but skipped (" + 
                                voxelFileHashOfMissingRegistrationObject + ")");
                            break;
                        }
                    }
                }
                else
                {
                    ImplantPlanningInformationImportManagerGUI.ShowExoNotificationAboutAutomaticallyLoadedDicomRegistrationObject();
                }
            }

            // Reached only when a separate registration object was loaded, automatically or by the
            // user. Option 1 of the warning cancels the import; otherwise the difference is
            // logged.
            if (dicomRegistrationObject != null)
            {
                AddToothPartToTeeth(jaw, dicomRegistrationObject, ipi);
                ErrorReporting.AddSessionEvent("Import implant planning information: original registration mesh was loaded successfully (" 
                        + voxelFileHashOfMissingRegistrationObject + ")");
                if (ImplantPlanningInformationImportManagerGUI.ShowWarningAboutInequalityBetweenLoadedJawScanAndRegistrationObject() == 1)
                {
                    return ImportStates.CancelImportAndCloseProject;
                }
                else
                {
                    ErrorReporting.AddSessionEvent("Import implant planning information: loaded jaw scan (" +
                        upOrLowerJawScanOfPlannedJaw.FileName + ") was not equal to loaded registration object (" + dicomRegistrationObject.FileName + ")");
                }
            }

            // Guide data is updated with the loaded scan; the registration object, if any, was
            // already added to the teeth above.
            UpdateSurgicalGuideDataWithLoadedToothParts(jaw, upOrLowerJawScanOfPlannedJaw, ipi, isDualJawGuideDesignRequested);

            return ImportStates.ProceedWithImport;
        }

        /// <summary>
        /// Return the jaw scan for the planning. Prefer a jaw scan that was loaded with the project, otherwise load the planning input file
        /// whose SHA256FileHash matches a registration object.
        /// </summary>
        private ToothPart GetRequiredJawScanThatBelongsToPlannedJaw(Jaw jaw, Scene scene, ImplantPlanningInfo ipi)
        {
            if (jaw == null || scene == null || ipi == null || ipi.JawThatWasUsedForPlanning == null)
            {
                return null;
            }

            ToothPart upperOrLowerJawDataOfPlannedJaw = null;
            // First of all, try to use a jaw scan that was loaded together with the project.
            bool designWasDoneOnUpperJaw = ipi.JawThatWasUsedForPlanning.Equals(JawType.Upper.ToString().ToLowerInvariant());
            // The first part on the planned side from the unsegmented collection wins. A part of
            // another type in that collection is retyped to Unsegmented, so later code treats it
            // as the jaw scan.
            foreach (ToothPart tp in jaw.AllPartsOfTypes(ToothPartTypeCollection.Unsegmented))
            {
                // IsUpper and IsLower are compared with true, so a part whose side is unknown is
                // excluded.
                if ((designWasDoneOnUpperJaw && tp.IsUpper != true) || (!designWasDoneOnUpperJaw && tp.IsLower != true))
                {
                    continue;
                }
                upperOrLowerJawDataOfPlannedJaw = tp;
                if (upperOrLowerJawDataOfPlannedJaw.PartType == ToothPartType.Unsegmented)
                {
                    break;
                }
                upperOrLowerJawDataOfPlannedJaw.PartType = ToothPartType.Unsegmented;
                break;
            }
            if (upperOrLowerJawDataOfPlannedJaw == null)
            {
                // Fallback: loads the first unsegmented planning input file whose current hash
                // matches both its recorded hash and the hash of one of the available registration
                // objects.
                if (ipi.ImplantPlanningInputFilesSpecified)
                {
                    foreach (ImplantPlanningInputFile ipif in ipi.ImplantPlanningInputFiles)
                    {
                        if (ipif.ToothPartType != ToothPartType.Unsegmented)
                        {
                            continue;
                        }
                        string fileName = ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(ipif.FileName);
                        // If the stored path does not exist, the same file name inside the project
                        // folder is tried instead.
                        string fileNameNoPath = Alphaleonis.Win32.Filesystem.Path.Combine(jaw.ProjectDir, Alphaleonis.Win32.Filesystem.Path.GetFileName(ipif.FileName));
                        fileNameNoPath = ImplantPlanningHelper.RemoveUNCMarkerDueToIncompatibility(fileNameNoPath);
                        string fileNameOfUsedFile = Alphaleonis.Win32.Filesystem.File.Exists(fileName) ? fileName : fileNameNoPath;
                        string sha256OfUsedFile = FileUtil.GetSHA256Hash(fileNameOfUsedFile);
                        // A file that cannot be hashed, has changed since planning, or is not one
                        // of the registration objects is skipped.
                        if (string.IsNullOrEmpty(sha256OfUsedFile) || !sha256OfUsedFile.Equals(ipif.SHA256FileHash) 
                            || ipi.DicomRegistrationInformation.AvailableDicomRegistrationObjects.Find(info => info.SHA256FileHash.Equals(ipif.SHA256FileHash)) == null)
                        {
                            continue;
                        }
                        upperOrLowerJawDataOfPlannedJaw = new ToothPart(ToothPartType.Unsegmented, scene, fileNameOfUsedFile);
                        // The new part records an identity load matrix in its metadata.
                        upperOrLowerJawDataOfPlannedJaw.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
                        // Wenn die Datei z.B. auf einem Netzlaufwerk liegt, soll der Hash der Datei gespeichert werden, damit auch
                        // nach dem Neustart des Programmes festgestellt werden kann, ob versehentlich ein anderes 3Shape Modell verwendet wird.
                        if (!ApplicationSettings.LoadToothPartSaveHash)
                        {
                            // Without the setting, no hash is stored and the part is returned as
                            // it is.
                            break;
                        }
                        upperOrLowerJawDataOfPlannedJaw.SetMeshData_HashSHAFromFile(fileNameOfUsedFile, "LoadToothPartFileHash", true);
                        break;
                    }
                }
            }
            return upperOrLowerJawDataOfPlannedJaw;
        }
    }
}
