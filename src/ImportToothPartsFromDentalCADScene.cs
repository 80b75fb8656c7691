/*
 * Copies tooth parts from a loaded scene file into the current scene's jaw and returns a map from
 * each source part to its copy. ValidateScene checks the source scene: it answers SkipImport when
 * inputs are missing, logs the source's history tokens, and warns when the scene was saved with an
 * error. ImportParts clones each part whose type is in the given collection and binds the copies
 * to teeth of the target jaw. It then moves the copies from the source tilt frame into the target
 * one. Finally it restores image links and parent-child attachments through the same old-to-new
 * map.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace DentalHelperLib
{
    public static class ImportToothPartsFromDentalCADScene
    {
        /// <summary>
        /// Outcome of ValidateScene; that method returns only ContinueImport or SkipImport.
        /// </summary>
        public enum ImportStates
        {
            ContinueImport,
            SkipImport,
            CancelImportAndCloseProject,
        }
        /// <summary>
        /// Rewires references among copied 2D images. For each source Image2DPart whose copy is a
        /// live Image2DPart, the copy's ParentImage and ClippedParts are translated through tpRefs
        /// so they point at copies rather than source parts. Returns those live copies in key
        /// order.
        /// </summary>
        public static List<Image2DPart> FinalizeImportedImage2DParts(Dictionary<ToothPart, ToothPart> tpRefs)
        {
            List<Image2DPart> newListImage2DParts = new List<Image2DPart>();
            foreach (var tpOldDictionaryKey in tpRefs.Keys)
            {
                if (tpOldDictionaryKey is Image2DPart i2d_old)
                {
                    // A null or non-image mapping value fails the pattern, so this entry is
                    // skipped.
                    if (tpRefs[i2d_old] is Image2DPart i2d_new && !i2d_new.IsDisposedViewerObject)
                    {
                        // A parent that was not copied, or whose copy is disposed, leaves the
                        // copy's ParentImage unchanged.
                        if (i2d_old.ParentImage != null && tpRefs.TryGetValue(i2d_old.ParentImage, out ToothPart newParentAsTp) && newParentAsTp != null && !newParentAsTp.IsDisposedViewerObject)
                        {
                            i2d_new.ParentImage = newParentAsTp as Image2DPart;
                        }
                        // The clipped list is rebuilt only when the source has entries. A source
                        // clipped part without a live copy is dropped, so three clipped parts of
                        // which one was skipped yield a list of two.
                        if (i2d_old.ClippedParts != null && i2d_old.ClippedParts.Count > 0)
                        {
                            List<Image2DPart> newClippedList = new List<Image2DPart>();
                            foreach (var partInList in i2d_old.ClippedParts)
                            {
                                if (tpRefs.TryGetValue(partInList, out ToothPart newClippedPartAsTp) && newClippedPartAsTp != null && !newClippedPartAsTp.IsDisposedViewerObject)
                                {
                                    newClippedList.Add(newClippedPartAsTp as Image2DPart);
                                }
                            }
                            i2d_new.ClippedParts = newClippedList;
                        }
                        newListImage2DParts.Add(i2d_new);
                    }
                }
            }
            return newListImage2DParts;
        }
        /// <summary>
        /// Returns an empty map when the source file or its jaw is missing. Only parts whose
        /// PartType is in collection_ are considered.
        /// </summary>
        public static Dictionary<ToothPart, ToothPart> ImportParts(SceneFile sceneFileWithPartsToImport, Jaw jaw_, Scene scene_, ToothPartTypeCollection collection_)
        {
            if (sceneFileWithPartsToImport == null || sceneFileWithPartsToImport._jaw == null)
            {
                return new Dictionary<ToothPart, ToothPart>();
            }
            // Sorting by ancestor count handles parents before their children. When a child is
            // reached, its parent's copy is already in oldToNewPartMapping for the lookup below.
            // For example, a root (0 ancestors) precedes its child (1), which precedes a
            // grandchild (2).
            var allParts = sceneFileWithPartsToImport._jaw.AllParts.OrderBy(f => f.ChildObjectParentsRecursive.Count);

            var oldToNewPartMapping = new Dictionary<ToothPart, ToothPart>();
            // Keys are new children and values are the new parents they are attached to after the
            // transformation step.
            var newChildToOldParentMapping = new Dictionary<ToothPart, ToothPart>();

            foreach (ToothPart tp in allParts)
            {
                if (collection_.Contains(tp.PartType))
                {
                    ToothPart newPart = null;

                    // These are exact type comparisons, so a subclass of ToothPart reaches only a
                    // branch that names it, and any part type not handled below is skipped.
                    if (tp.GetType() == typeof(ToothPart)) // created from library model or imported file or created by creatempty
                    {
                        newPart = new ToothPart(scene_);
                    }
                    else if (tp.GetType() == typeof(Image2DPart))
                    {
                        // 2D images are copied only when the application setting allows it; the
                        // copy is constructed from the source image.
                        if (!Config.ApplicationSettings.ImplantPlanningImportFromSceneTypesIncludeImage2DPart)
                        {
                            continue;
                        }
                        var tp_ = tp as Image2DPart;
                        var i2d_new = new Image2DPart(scene_, tp_);
                        i2d_new.EnableResetViewDirectionOnDoubleclick();
                        newPart = i2d_new;
                    }
                    else if (tp.GetType() == typeof(MouthPart))
                    {
                        if (Config.ApplicationSettings.ImplantPlanningImportFromSceneTypesIncludeSmileDesignParts)
                        {
                            continue;
                        }
                        continue;
                    }
                    else if (tp is DentalData.SmileDesign.Helpers.Helper)
                    {
                        continue;
                    }
                    else if (tp is DentalData.SmileDesign.Helpers.HelperNew)
                    {
                        continue;
                    }
                    else
                    {
                        continue;
                    }

                    // The pose is set first, and then mesh, data, metadata and render properties
                    // are copied from the source. The copy starts hidden.
                    newPart.MatrixToWorld = tp.MatrixToWorld;
                    newPart.CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(tp);
                    newPart.Visible = false;

                    foreach (Tooth tooth_ in tp.Teeth)
                    {
                        // Each tooth of the source part maps by number onto the target jaw, and
                        // the tooth is created if absent. The target keeps its own reconstruction
                        // type unless that type is still invalid, in which case the source's type
                        // is taken.
                        var tooth_new = jaw_.GetOrCreateByNumber(tooth_.ToothNumber);
                        tooth_new.AddPart(newPart);
                        if (tooth_new.ReconstructionType == ReconstructionType.invalid)
                        {
                            tooth_new.ReconstructionType = tooth_.ReconstructionType;
                        }
                    }
                    oldToNewPartMapping.Add(tp, newPart);

                    var parentPart = tp.ChildObjectParent as ToothPart;
                    ToothPart newParentPart = null;
                    // Only parents that were themselves copied are recorded, so a child whose
                    // parent was filtered out stays unattached.
                    if (parentPart != null && oldToNewPartMapping.TryGetValue(parentPart, out newParentPart))
                    {
                        newChildToOldParentMapping[newPart] = newParentPart;
                    }

                    // For part types in this list, a model part that the project reader loaded
                    // automatically for the copy's tooth is removed in favour of the imported one.
                    // The removal is logged as a session event and shown as a consolidated
                    // notification.
                    if (ToothPartTypeCollection.PartsCreatedFromLibraryModelWithoutReducedLibraryModelFirst.Contains(newPart.PartType))
                    {
                        var modelPartLoadedAutomaticallyByDentalProjectFileReader = DentalProjectImporter.GetToothModelOrPonticModelThatWasLoadedAutomaticallyByDentalProjectFileReader(newPart.Tooth);
                        if (modelPartLoadedAutomaticallyByDentalProjectFileReader != null)
                        {
                            ErrorReporting.AddSessionEvent($"ImportToothPartsFromDentalCADScene.ImportToothModelPrefersLoadedToothModelFromDentalScene(ToothNumber={modelPartLoadedAutomaticallyByDentalProjectFileReader.Tooth.ToothNumber},Type=\"{modelPartLoadedAutomaticallyByDentalProjectFileReader.PartType}\", FileName=\"{modelPartLoadedAutomaticallyByDentalProjectFileReader.FileName}\")");
                            ExoNotification.ShowOrConsolidate(ConfigBase.Translation.StringFormat("ImportToothPartsFromDentalCADScene.ReplaceExistingModelsWithModelsFromSceneFile.Text", modelPartLoadedAutomaticallyByDentalProjectFileReader.ToothNumberStringForDisplay), ConfigBase.Translation["ImportToothPartsFromDentalCADScene.ReplaceExistingModelsWithModelsFromSceneFile.Title"], System.Windows.MessageBoxImage.Information, "ImportToothPartsFromDentalCADScene.ReplaceExistingModelsWithModelsFromSceneFile");
                            modelPartLoadedAutomaticallyByDentalProjectFileReader.RemovePart();
                        }
                    }
                }
            }

            {
                // Maps coordinates from the source jaw's tilt frame into the target's: the inverse
                // undoes the source tilt, then the target tilt is applied.
                Matrix4 matrixToTransformFromOldSceneTiltProjectCoordinatesToNewSceneTiltProjectCoordinates = sceneFileWithPartsToImport._jaw.TiltProjectMatrix.Inverse() * jaw_.TiltProjectMatrix;

                // The move is skipped when the transform is NaN or infinite, all zero, or within
                // single precision of identity, where it would change nothing.
                if (!matrixToTransformFromOldSceneTiltProjectCoordinatesToNewSceneTiltProjectCoordinates.isNaN_Or_Infinity
                    && !matrixToTransformFromOldSceneTiltProjectCoordinatesToNewSceneTiltProjectCoordinates.isZero
                    && !matrixToTransformFromOldSceneTiltProjectCoordinatesToNewSceneTiltProjectCoordinates.isAlmostEqual_SinglePrecision(Matrix4.Identity))
                {
                    // Keys are source parts and the copies are their values. This runs before the
                    // attachment loop below, so the copies have no parent yet when they are moved.
                    foreach (ToothPart newPartKey in oldToNewPartMapping.Keys)
                    {
                        ToothPart newPart = oldToNewPartMapping[newPartKey];

                        if (newPart.ChildObjectParent != null)
                        {
                            Trace.Assert(false, "This cannot happen because newChildToParentMapping is used only later");
                            continue;
                        }

                        // Only for parts that have no parent: if we would include children too, then we would transform some points twice
                        newPart.MatrixToWorld = newPart.MatrixToWorld * matrixToTransformFromOldSceneTiltProjectCoordinatesToNewSceneTiltProjectCoordinates;
                        newPart.ApplyTransformationToMeshRelative(newPart.MatrixToWorld);
                        newPart.ApplyTransformationToToothPartAxes(matrixToTransformFromOldSceneTiltProjectCoordinatesToNewSceneTiltProjectCoordinates);
                    }
                }
            }
            // Image copies get their ParentImage and ClippedParts translated to other copies
            // through the same map.
            FinalizeImportedImage2DParts(oldToNewPartMapping);

            // Attachment comes last, after every copy has been positioned. A disposed child or a
            // disposed parent leaves the pair unattached.
            foreach (ToothPart newPart in newChildToOldParentMapping.Keys)
            {
                if (newPart.IsDisposedViewerObject)
                {
                    continue;
                }
                var parent = newChildToOldParentMapping[newPart];
                if (!parent.IsDisposedViewerObject)
                {
                    parent.AttachViewerObject(newPart);
                }
            }
            return oldToNewPartMapping;
        }

        /// <summary>
        /// Checks the source scene before import and reports problems through session events and a
        /// notification.
        /// </summary>
        public static ImportStates ValidateScene(SceneFile sceneFileWithPartsToImport, Jaw jawOfCurrentScene_)
        {
            ImportStates importState = ImportStates.ContinueImport;

            // Any missing input logs one session event and returns SkipImport.
            if (sceneFileWithPartsToImport == null || jawOfCurrentScene_ == null || sceneFileWithPartsToImport._jaw == null)
            {
                ErrorReporting.AddSessionEvent("No valid input data");
                return ImportStates.SkipImport;
            }

            var jaw_ = sceneFileWithPartsToImport._jaw;

            foreach (var jawHistoryToken in jaw_.JawSceneHistoryTokens)
            {
                ErrorReporting.AddSessionEvent("JawSceneHistoryToken from ImportToothPartsFromDentalCADScene" + "(Product: " + jawHistoryToken.ProductName + " " + jawHistoryToken.BuildInfo);
            }

            // The flag is nullable, and only an explicit true shows the notification and logs the
            // warning; the import still continues with ContinueImport.
            if (jaw_.ErrorReportingExceptionOccured != null)
            {
                if (jaw_.ErrorReportingExceptionOccured.Value)
                {
                    ExoNotification.Show(ConfigBase.Translation["ImportToothPartsFromDentalCADScene.ImportOfDentalCADSceneWithError"], ConfigBase.Translation["ImportToothPartsFromDentalCADScene.ImportOfDentalCADSceneWithError.Title"], System.Windows.MessageBoxImage.Information, true);
                    ErrorReporting.AddSessionEvent("ImportPartsWarning(SceneWasSavedWithError violated)");
                }
            }

            return importState;
        }
    }
}
