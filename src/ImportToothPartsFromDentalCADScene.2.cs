using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace DentalHelperLib
{
    /// <summary>
    /// Helpers that copy tooth parts from a loaded scene file into the open project's jaw and
    /// scene.
    /// </summary>
    public static class ImportToothPartsFromDentalCADScene
    {
        public enum ImportStates
        {
            ContinueImport,
            SkipImport,
            CancelImportAndCloseProject
        }

        /// <summary>
        /// Rewires ParentImage and ClippedParts of each imported image onto the new copies, using
        /// the original-to-new map built by ImportParts.
        /// </summary>
        public static List<Image2DPart> FinalizeImportedImage2DParts(Dictionary<ToothPart, ToothPart> tpRefs)
        {
            List<Image2DPart> output = new();

            foreach (ToothPart tpFromScene in tpRefs.Keys)
            {
                if (tpFromScene is Image2DPart image2DPartFromScene)
                {
                    // Copies that were disposed in the meantime are skipped and left out of the
                    // returned list.
                    if (tpRefs[image2DPartFromScene] is Image2DPart image2DPartNew && !image2DPartNew.IsDisposedViewerObject)
                    {
                        ToothPart? newParentImage;
                        // A parent outside the map or already disposed leaves ParentImage
                        // untouched on the copy.
                        if (image2DPartFromScene.ParentImage is not null && tpRefs.TryGetValue(image2DPartFromScene.ParentImage, out newParentImage) && newParentImage is not null && !newParentImage.IsDisposedViewerObject)
                        {
                            image2DPartNew.ParentImage = newParentImage as Image2DPart;
                        }

                        if (image2DPartFromScene.ClippedParts != null && image2DPartFromScene.ClippedParts.Count > 0)
                        {
                            List<Image2DPart> clippedParts = new();
                            // Clipped parts without a live copy are dropped, so the new list can
                            // be shorter than the original one.
                            foreach (Image2DPart cp in image2DPartFromScene.ClippedParts)
                            {
                                if (tpRefs.TryGetValue(cp, out newParentImage) && newParentImage is not null && !newParentImage.IsDisposedViewerObject)
                                {
                                    clippedParts.Add(newParentImage as Image2DPart);
                                }
                            }

                            image2DPartNew.ClippedParts = clippedParts;
                        }

                        output.Add(image2DPartNew);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Imports all tooth parts from an external scene into the current project.
        /// 
        /// This method creates new tooth part objects in the target scene that mirror the structure and properties
        /// of the original parts from the external scene while preserving parent-child relationships. It takes filtered
        /// input of tooth part types specified in collection_ from the external scene.
        /// 
        /// The method processes the parts ordered by their hierarchical depth (parts with fewer
        /// parents are processed first), which ensures proper establishment of parent-child relationships. A mapping
        /// dictionary tracks which original parts correspond to which newly created parts.
        /// </summary>
        /// <param name="sceneFileWithPartsToImport">External scene containing the original parts to import from</param>
        /// <param name="jaw_">The target jaw where parts will be imported to</param>
        /// <param name="scene_">The target scene where parts will be imported to</param>
        /// <param name="collection_">The tooth part types to import</param>
        public static Dictionary<ToothPart, ToothPart> ImportParts(SceneFile sceneFileWithPartsToImport, Jaw jaw_, Scene scene_, ToothPartTypeCollection collection_)
        {
            // A missing scene or jaw yields an empty map rather than an error.
            if (sceneFileWithPartsToImport == null || sceneFileWithPartsToImport._jaw == null)
                return new();

            //only import far/near type parts: order so that the outer ones come last
            //dictionary to map the old parts to the new ones to be able to build up the "pathes" to the classes
            //PLI die vererbungsbeziehungen kÃ¶nnen theoretisch zwickig werden, wenn man einen 1. tooth, weitere tooth dann ein child tooth innerhalb das zweiten tooth object mit paths ergÃ¤nzen (kann erst in demapping dann referenzieren, wenn das 2te tooth object schon in dem mapping ist - also vorher die child tooth anlegen - oder spÃ¤ter child connectionen aufbauen als die vorherigen)
            //am einfachsten alles in der reihenfolge aufbauen, dass die, die als erstes nur in paths referenzieren an anfang wandern
            IOrderedEnumerable<ToothPart> tpAll = sceneFileWithPartsToImport._jaw.AllParts.OrderBy(f => f.ChildObjectParentsRecursive.Count);

            // Keys are the parts from the loaded scene, values the freshly created parts.
            Dictionary<ToothPart, ToothPart> tpRefs = new(); //original, new
            Dictionary<ToothPart, ToothPart> newChildToParentMapping = new(); //child, parent (new)

            foreach (ToothPart current_toothpart in tpAll)
            {
                // Parts whose type is not in the requested collection get no copy and no map
                // entry.
                if (collection_.Contains(current_toothpart.PartType))
                {
                    ToothPart? otherNew = null;
                    // Exact type comparison, so subclasses of ToothPart fall through to the skip
                    // branches.
                    if (current_toothpart.GetType() == typeof(ToothPart))
                    {
                        otherNew = new ToothPart(scene_); //no copy constructor for base class (together with all child classes for old toothpart typetypes)
                    }
                    else if (current_toothpart.GetType() == typeof(Image2DPart))
                    {
                        if (DentalData.Config.ApplicationSettings.ImplantPlanningImportFromSceneTypesIncludeImage2DPart == false)
                            continue;

                        Image2DPart image2DPart_ = (Image2DPart)current_toothpart;
                        Image2DPart image2DPartCopy = new Image2DPart(scene_, image2DPart_); //creates also a new material of type MaterialImage2D
                        image2DPartCopy.EnableResetViewDirectionOnDoubleclick();
                        otherNew = image2DPartCopy;
                    }
                    else if (current_toothpart.GetType() == typeof(MouthPart))
                    {
                        // Smile design parts are never imported, whatever this setting says; both
                        // paths lead to continue.
                        if (DentalData.Config.ApplicationSettings.ImplantPlanningImportFromSceneTypesIncludeSmileDesignParts == false)
                            continue;

                        //nicht importieren, die wÃ¼rden bei der smile Designerkennung zuviel Ergebnisse aus einer geladenen Szene produzieren => falsches Ergebnis
                        //man kÃ¶nnte diese dann bei einem replace von Zahnen belassen, bei der smile design erkennung wÃ¤ren diese dann aber erkannt und wÃ¼rden zu falschen Ergebnisse fÃ¼hren
                        //=> DoppelbenutzerOutputs!
                        continue;
                    }
                    else if (current_toothpart is DentalData.SmileDesign.Helpers.Helper old
                          || current_toothpart is DentalData.SmileDesign.Helpers.HelperNew)
                    {
                        //not importable
                        continue;
                    }
                    else
                    {
                        //other types are not imported
                        continue;
                    }

                    // The world matrix must be set before copying the mesh, because the
                    // constructor adds the part to the scene without a transformation.
                    otherNew!.MatrixToWorld = current_toothpart.MatrixToWorld;
                    
                    //contructors which are calling Scene_.AddToScene(this); do this call without transformation
                    //therefore set the world matrix first (the above)
                    //then call upload to device (it will not be called when Onloading is called)
                    otherNew.CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(current_toothpart);

                    otherNew.Visible = true;
                    foreach (Tooth t in current_toothpart.Teeth)
                    {
                        // The copy is attached to the same tooth numbers in the target jaw,
                        // creating missing teeth.
                        jaw_.GetOrCreateByNumber(t.ToothNumber).AddPart(otherNew);
                    }

                    tpRefs.Add(current_toothpart, otherNew);

                    //if the parent was already visited, then we have to establish the connection here at the children
                    var old_parent = current_toothpart.ChildObjectParent as ToothPart;
                    ToothPart? new_parent = null;
                    // Since parts are ordered by parent depth, a parent that was imported is
                    // already in the map here; parents that were not imported leave the child
                    // unattached.
                    if (old_parent is not null && tpRefs.TryGetValue(old_parent, out new_parent))
                    {
                        newChildToParentMapping[otherNew] = new_parent;
                    }
                }
            }

            //compensate a different tilt of the imported jaw
            Matrix4 importedTilt = sceneFileWithPartsToImport._jaw.TiltProjectMatrix;
            // Example: identical tilts give the identity, and the correction is skipped.
            Matrix4 tiltCorrection = importedTilt.Inverse() * jaw_.TiltProjectMatrix;
            // Degenerate or identity corrections are ignored so parts keep their copied positions.
            if (!tiltCorrection.isNaN_Or_Infinity && !tiltCorrection.isZero && !tiltCorrection.isAlmostEqual_SinglePrecision(Matrix4.Identity))
            {
                foreach (ToothPart original in tpRefs.Keys)
                {
                    ToothPart newPart = tpRefs[original];
                    // Children are only attached after this loop, so every new part is still
                    // top-level here and gets the correction directly.
                    if (newPart.ChildObjectParent != null)
                    {
                        Trace.Assert(false, "This cannot happen because newChildToParentMapping is used only later");
                    }
                    else
                    {
                        newPart.MatrixToWorld = newPart.MatrixToWorld * tiltCorrection;
                        newPart.ApplyTransformationToMeshRelative(newPart.MatrixToWorld);
                        newPart.ApplyTransformationToToothPartAxes(tiltCorrection);
                    }
                }
            }

            // Its returned list is not used here; the call only rewires image references.
            FinalizeImportedImage2DParts(tpRefs);

            //now attach the children to their new parents
            foreach (ToothPart child in newChildToParentMapping.Keys)
            {
                if (!child.IsDisposedViewerObject)
                {
                    ToothPart parent = newChildToParentMapping[child];
                    if (!parent.IsDisposedViewerObject)
                    {
                        parent.AttachViewerObject(child);
                    }
                }
            }

            return tpRefs;
        }

        /// <summary>
        /// original message is set upstream because import message depend on context and we just have enough information for _jaw and Jaw_ here
        /// </summary>
        /// <param name="sceneFileWithPartsToImport"></param>
        /// <param name="jawOfCurrentScene_"></param>
        /// <returns>ContinueImport - continue import, SkipImport - skip (continue on further imports)</returns>
        public static ImportStates ValidateScene(SceneFile sceneFileWithPartsToImport, Jaw jawOfCurrentScene_)
        {
            if (sceneFileWithPartsToImport == null || sceneFileWithPartsToImport._jaw == null || jawOfCurrentScene_ == null)
            {
                ErrorReporting.AddSessionEvent("No valid input data");
                return ImportStates.SkipImport;
            }

            // Null _jaw was already checked above, as in ImportParts.
            Jaw improtedJaw = sceneFileWithPartsToImport._jaw;

            //peristent log the Sessioninfo
            foreach (var history in improtedJaw.JawSceneHistoryTokens)
            {
                ErrorReporting.AddSessionEvent("JawSceneHistoryToken from ImportToothPartsFromDentalCADScene(Product: " + history.ProductName + " " + history.BuildInfo);
            }

            //ignore checksums and so by now

            //use exceptions as main checking criteria
            if (improtedJaw.ErrorReportingExceptionOccured is not null && improtedJaw.ErrorReportingExceptionOccured.Value)
            {
                DentalGUIHelper.ExoNotification.Show(
                    ConfigBase.Translation[
                        "ImportToothPartsFromDentalCADScene.ImportOfDentalCADSceneWithError"],
                    ConfigBase.Translation[
                        "ImportToothPartsFromDentalCADScene.ImportOfDentalCADSceneWithError.Title"],
                    MessageBoxImage.Information,
                    true);

                ErrorReporting.AddSessionEvent("ImportPartsWarning(SceneWasSavedWithError violated)");
                //do not interrupt workflow - because a singe error is maybe not a serious problem
            }

            //ignore checks on empty scene by now
            return ImportStates.ContinueImport;
        }
    }
}
