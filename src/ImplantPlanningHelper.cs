/*
 * Helpers for implant planning that mirror mesh data and its look from the main scene into a
 * secondary helping view, support a DICOM processing flow and check drill protocols. Appearance
 * syncing always goes through CopyAppearanceOfObjectsToSecondaryView, which maps each secondary
 * object back to its primary and copies render effect, material and visual properties; two event
 * handlers rerun it when colour scan or render effects change. The DICOM helpers ray-cast to move
 * a scene's rotation center, drop parts flagged as ambiguously assigned to a jaw, and show
 * multi-choice warning dialogs whose returned index the caller interprets. The drill checks build
 * a detached preview tooth per protocol step in parallel, ray-cast from the implant apex against
 * the drill assembly's oriented bounding box, and condense the per-step findings into a
 * prioritized list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Printing;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfigControl;
using DentalData;
using DentalData.ImplantPlanning;
using DentalData.LibraryServices;
using DentalData.SurgicalGuide;

namespace DentalHelperLib
{
using static DentalData.SurgicalGuideData;
    public static partial class ImplantPlanningHelper
    {
        #region Synchronize changed meshdata in main scene with helping scene

        /// <summary>
        /// Clears the helping view and, when a part is given, adds a copy of it configured as a
        /// visible, non-serialized helper object, then copies appearance. A null helpingScene or a
        /// missing helping view control logs a session event, breaks into an attached debugger and
        /// leaves the view untouched.
        /// </summary>
        public static void UpdateHelpingSceneForMeshData(Scene helpingScene, ToothPart toothPartToShowInHelpingScene = null)
        {
            if (helpingScene == null || GetHelpingViewControlWithMeshData() == null)
            {
                ErrorReporting.AddSessionEvent("UpdateHelpingSceneForMeshData: Invalid input data!");
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                return;
            }

            // The helping view is fetched again here, after the null check; everything that
            // follows works on this view, not on the helpingScene argument.
            var bottomScence = GetHelpingViewControlWithMeshData();
            // Clearing first means each call replaces the previous content, so repeated calls
            // never stack copies of parts in the helping view.
            bottomScence.Clear();

            if (toothPartToShowInHelpingScene != null)
            {
                // AddObject returns the object placed in the secondary scene, and it is this copy,
                // not the original part, that is configured below.
                var toothPart = bottomScence.AddObject(toothPartToShowInHelpingScene) as ToothPart;

                // For each tooth of the source part, the copy must carry a tooth with the same
                // number; e.g. if the source part spans teeth 11 and 12 and the copy only has 11,
                // a new tooth 12 is created and the copy attached to it.
                foreach (var primaryTooth in toothPartToShowInHelpingScene.Teeth)
                {
                    var tooth = toothPart.Teeth.FirstOrDefault(t => t.ToothNumber == primaryTooth.ToothNumber);
                    if (tooth == null)
                    {
                        tooth = new Tooth(primaryTooth.ToothNumber);
                        tooth.AddPart(toothPart);
                    }

                    // Each matching tooth is assigned to Jaw, whether it was found on the copy or
                    // newly created.
                    tooth.Jaw = Jaw;
                }

                toothPart.Visible = true;
                toothPart.FileName = toothPartToShowInHelpingScene.FileName;
                // Colour is looked up from the colour settings by the part type's name, so the
                // copy gets the configured colour for its type rather than the source part's
                // current diffuse colour.
                toothPart.ColorDiffuse = Config.ColorParams.GetColor(toothPartToShowInHelpingScene.PartType.ToString());
                // Disabling serialization and setting the collider state keeps this helper copy
                // from being saved and sets how it reacts to the mouse.
                toothPart.SerializationDisabled = true;
                toothPart.IsMouseCollider = MouseColliderState.ColliderInvisible;
            }

            // Runs even when no part was added, so a plain refresh call just resyncs the
            // appearance of whatever the helping view still holds.
            CopyAppearanceOfObjectsToSecondaryView(bottomScence);
        }

        /// <summary>
        /// Event handler: a change of the colour scan button can alter how primary objects look, so
        /// the helping view's copies are resynced.
        /// </summary>
        static void OnDentalCADWindowColorScanButtonChanged(object sender, IDentalCADWindow.ColorScanButtonEventArgs e)
        {
            CopyAppearanceOfObjectsToSecondaryView(GetHelpingViewControlWithMeshData());
        }

        /// <summary>
        /// Event handler: any part update reported by the render effect provider triggers a full
        /// resync of every object in the helping view, not just the part passed in.
        /// </summary>
        static void OnRenderEffectProviderUpdatedPart(ToothPart tp)
        {
            CopyAppearanceOfObjectsToSecondaryView(GetHelpingViewControlWithMeshData());
        }

        /// <summary>
        /// Copies look-related state from each primary object onto its mirror in the secondary
        /// scene. Returns silently when the view, its scene or a disposed scene would make the copy
        /// impossible.
        /// </summary>
        public static void CopyAppearanceOfObjectsToSecondaryView(SecondarySceneViewControl secondaryView)
        {
            if (secondaryView == null || secondaryView.SceneSecondary == null || secondaryView.SceneSecondary.IsDisposed)
            {
                return;
            }

            foreach (var secondaryViewerObject in secondaryView.SceneSecondary.ViewerObjects)
            {
                // GetPrimary resolves which main-scene object this secondary object mirrors;
                // objects without a live primary are skipped rather than reset.
                var primaryViewerObject = secondaryView.GetPrimary(secondaryViewerObject);

                if (secondaryViewerObject == null || secondaryViewerObject.IsDisposedViewerObject || primaryViewerObject == null || primaryViewerObject.IsDisposedViewerObject)
                {
                    continue;
                }

                secondaryViewerObject.SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(primaryViewerObject);
            }
        }

        #endregion

        #region Helper functions for DICOM processing flow

        /// <summary>
        /// Moves the scene's rotation center to where a ray first meets the object's oriented box.
        /// Only OBox3 targets are handled; any other object type, a null input or a miss leaves the
        /// rotation center unchanged.
        /// </summary>
        public static void UpdateCenterOfRotationByViewRayCasting(object objectToIntersect, Scene sceneToUpdateRotationCenter, Ray customRay = default)
        {
            if (objectToIntersect == null || sceneToUpdateRotationCenter == null)
            {
                return;
            }

            double t = 0, t_forced = 0;
            var succ = false;
            var ray = customRay;
            // A default Ray is treated as "not given" through isValid, in which case the ray is
            // cast from the current view position along the view direction.
            if (!ray.isValid)
            {
                ray = new Ray(sceneToUpdateRotationCenter.ViewPosition, sceneToUpdateRotationCenter.ViewDirection);
            }

            if (objectToIntersect is OBox3 oBox)
            {
                succ = oBox.IntersectRay(ray, ref t, ref t_forced);
            }

            // t is the hit distance along the ray; e.g. origin (0,0,0), direction (0,0,1) and t =
            // 5 give the new rotation center (0,0,5). t_forced is computed but not used here.
            if (succ)
            {
                var intersectionPoint = ray.Origin + ray.Direction * t;
                sceneToUpdateRotationCenter.SetRotationCenter(intersectionPoint);
            }
        }

        public static void RemoveAmbiguousPartsFromJawForDualJawCase(List<string> projectLoadErrorList, Jaw jaw)
        {
            if (Config.ApplicationSettings.ImplantPlanningMode == false || projectLoadErrorList == null || projectLoadErrorList.Count == 0 || jaw == null || jaw.AllParts.Count == 0)
            {
                return;
            }

            if (IsImplantPlanningInLowerAndUpperJaw(jaw) == false)
            {
                return;
            }

            var toothPartsToRemove = new List<ToothPart>();
            // Distinct prevents an identical error line from being processed twice.
            foreach (var issue in projectLoadErrorList.Distinct())
            {
                // Splitting into at most two pieces keeps spaces inside the file name:
                // "AmbiguousJawAssignment Upper scan.stl" yields "AmbiguousJawAssignment" and
                // "Upper scan.stl". Lines with another prefix or no file name are ignored.
                var components = issue.Split(" ", 2, StringSplitOptions.RemoveEmptyEntries);
                if (components.Length != 2 || components[0] != "AmbiguousJawAssignment")
                {
                    continue;
                }

                // Find ToothPart instance in jaw:
                foreach (var toothPart in jaw.AllParts)
                {
                    // Matching is by exact, case-sensitive file name, and only the first part with
                    // that name is taken for each error line.
                    if (toothPart.FileName != components[1])
                    {
                        continue;
                    }

                    // If that first matching part is already queued, the search for this error
                    // line stops, so a part is never queued twice and is disposed only once.
                    if (toothPartsToRemove.Contains(toothPart) == true)
                    {
                        break;
                    }

                    toothPartsToRemove.Add(toothPart);
                    break;
                }
            }

            // Dispose found parts:
            foreach (var toothPartToRemove in toothPartsToRemove)
            {
                toothPartToRemove.RemovePart();
                toothPartToRemove.Dispose();
            }
        }

        /// <summary>
        /// Shows a three-option warning listing the critical object types and returns the dialog's
        /// result index. With a null or empty list no dialog is shown and 0 is returned.
        /// </summary>
        public static int AskUserRegardingCriticalAdditionalObjectTypesToTransformOnDemand(List<string> criticalObjectTypes)
        {
            if (criticalObjectTypes == null || criticalObjectTypes.Count == 0)
            {
                return 0;
            }

            var criticalObjectTypesMessage = "• ";
            // Builds one bullet per type: ["Scan", "Model"] becomes "• Scan", a newline, then "•
            // Model"; the leading bullet comes from the initial string.
            criticalObjectTypesMessage += String.Join(Environment.NewLine + "• ", criticalObjectTypes);

            var items = new List<MultiMessageBoxItemData>();

            var ignoreItem = new MultiMessageBoxItemData(ConfigBase.Translation["RegisterDicomProcessorBase.CriticalAdditionalObjectsToTransformOnDemand.Ignore"],
                                                         ConfigBase.Translation["RegisterDicomProcessorBase.CriticalAdditionalObjectsToTransformOnDemand.Ignore.Description"],
                                                         (ImageSource) ConfigBase.Icon["AcceptIcon"]);
            var selectObjectsItem = new MultiMessageBoxItemData(ConfigBase.Translation["RegisterDicomProcessorBase.CriticalAdditionalObjectsToTransformOnDemand.SelectObjects"],
                                                                ConfigBase.Translation["RegisterDicomProcessorBase.CriticalAdditionalObjectsToTransformOnDemand.SelectObjects.Description"],
                                                                (ImageSource) ConfigBase.Icon["CheckRegistration"]);
            var cancelItem = new MultiMessageBoxItemData(ConfigBase.Translation["RegisterDicomProcessorBase.CriticalAdditionalObjectsToTransformOnDemand.Cancel"],
                                                         ConfigBase.Translation["RegisterDicomProcessorBase.CriticalAdditionalObjectsToTransformOnDemand.Cancel.Description"],
                                                         (ImageSource) ConfigBase.Icon["Cancel.Icon"]);

            // The order Ignore, SelectObjects, Cancel determines which index the dialog result
            // refers to, so callers depend on this order.
            items.Add(ignoreItem);
            items.Add(selectObjectsItem);
            items.Add(cancelItem);

            int result = MultiMessageBoxMoveable.Show(ConfigBase.Translation["RegisterDicomProcessorBase.CriticalAdditionalObjectsToTransformOnDemand.Title"],
                                                      ConfigBase.Translation.StringFormat("RegisterDicomProcessorBase.CriticalAdditionalObjectsToTransformOnDemand.Message", criticalObjectTypesMessage),
                                                      DentalCADWindow,
                                                      items,
                                                      MessageBoxImage.Warning);
            return result;
        }

        /// <summary>
        /// Asks what to do when stacked guides intersect their master guide. Returns -1 without a
        /// dialog when fewer than two layers are given or when no base layer has another layer on
        /// the same jaw; otherwise returns the dialog's result index for the two buttons.
        /// </summary>
        public static int AskHowToProceedInCaseOfIntersectionBetweenStackedGuidesAndMasterGuide(List<SurgicalGuideLayerInformation> intersectingStackedGuideLayers)
        {
            if (intersectingStackedGuideLayers == null || intersectingStackedGuideLayers.Count <= 1)
            {
                return -1;
            }

            // Generate info text:
            string infoText = String.Empty;

            // Only base layers start a block; each block lists every other given layer with the
            // same jaw type as that base layer.
            var baseLayers = intersectingStackedGuideLayers.Where(sgli => sgli.IsBaseLayer == true).ToList();
            foreach (var baseLayer in baseLayers)
            {
                bool hasSubLayer = false;

                // Block header is the base guide's display name plus a translated upper- or
                // lower-jaw suffix; any jaw type other than Upper gets the lower-jaw suffix.
                var subLayerInfoText = baseLayer.MergedSurgicalGuide.NameOverrideForDisplayOrName + " (" +
                                       (baseLayer.JawType == JawType.Upper ? ConfigBase.Translation["SurgicalGuideFreeformMergedProcessor.IntersectingStackedGuides.MasterGuideUpperJaw.Suffix"] : ConfigBase.Translation["SurgicalGuideFreeformMergedProcessor.IntersectingStackedGuides.MasterGuideLowerJaw.Suffix"]) + "):" + Environment.NewLine;

                foreach (var subLayer in intersectingStackedGuideLayers)
                {
                    // Skipping the base layer itself and other-jaw layers; e.g. base A (upper)
                    // with B (upper) and C (lower) yields a block listing only B.
                    if (subLayer.JawType != baseLayer.JawType || baseLayer == subLayer)
                    {
                        continue;
                    }

                    subLayerInfoText += "• " + subLayer.MergedSurgicalGuide.NameOverrideForDisplayOrName + Environment.NewLine;
                    hasSubLayer = true;
                }

                // A base layer with no same-jaw sublayers contributes nothing, so infoText can
                // stay empty and trigger the -1 return below.
                if (hasSubLayer)
                {
                    infoText += subLayerInfoText + Environment.NewLine;
                }
            }

            if (String.IsNullOrEmpty(infoText))
            {
                return -1;
            }

            // Each block ends with its last bullet's newline plus a separating newline; cutting
            // one newline length removes only the trailing separator, leaving the final bullet's
            // own line break.
            infoText = infoText.Substring(0, infoText.Length - Environment.NewLine.Length); // Remove line breaks at end

            // Generate dialog buttons and ask user:
            var cutAndCheckButton = new MultiMessageBoxItemData(ConfigBase.Translation["SurgicalGuideFreeformProcessorBase.IntersectingStackedGuides.CutAndCheck"],
                                                                ConfigBase.Translation["SurgicalGuideFreeformProcessorBase.IntersectingStackedGuides.CutAndCheck.Description"],
                                                                (ImageSource) ConfigBase.Icon["CheckRegistration"]);

            var continueAnywayButton = new MultiMessageBoxItemData(ConfigBase.Translation["SurgicalGuideFreeformProcessorBase.IntersectingStackedGuides.ContinueAnyway"],
                                                                   ConfigBase.Translation["SurgicalGuideFreeformProcessorBase.IntersectingStackedGuides.ContinueAnyway.Description"],
                                                                   (ImageSource) ConfigBase.Icon["Warning.Icon"]);

            // Index order is CutAndCheck then ContinueAnyway, which is what the returned result
            // refers to.
            var items = new List<MultiMessageBoxItemData> { cutAndCheckButton, continueAnywayButton };

            int result = MultiMessageBox.Show(ConfigBase.Translation["SurgicalGuideFreeformProcessorBase.IntersectingStackedGuides.Caption"],
                                              ConfigBase.Translation.StringFormat("SurgicalGuideFreeformProcessorBase.IntersectingStackedGuides.Message", infoText),
                                              DentalCADWindow,
                                              items,
                                              MessageBoxImage.Warning);
            return result;
        }

        /// <summary>
        /// This method returns true if, for set of bony reduction parts that should be visible on jaws in the scene, can't be found any jaw where,
        /// for each bony reduction part that is located in lower jaw, exists a risk structure on the same jaw and, 
        /// for each bony reduction part that is located in upper jaw, exists a risk structure on the same jaw.    <br/> <br/>
        /// 
        /// This method takes into account risk structures that are not assigned by associated dental scan.
        /// </summary>
        public static bool AreRiskStructuresForBoneReductionMissing(Jaw jaw)
        {
            var jawForFindingRiskStructures = Jaw; // Only 'primary jaw' should be searched for risk structures
            // Only nerve extremities, nerve handles, maxillary antrum and vessels count as risk
            // structures; boneReductionPartsOnJaw holds the parts of these types found on Jaw.
            var riskStructures              = new ToothPartTypeCollection();
            riskStructures.Add(ToothPartType.NerveExtremities);
            riskStructures.Add(ToothPartType.NerveHandle);
            riskStructures.Add(ToothPartType.MaxillaryAntrum);
            riskStructures.Add(ToothPartType.Vessels);
            var boneReductionPartsOnJaw = jawForFindingRiskStructures.AllPartsOfType(riskStructures);

            // Bone reduction layers, by contrast, are taken from the jaw parameter, so the two
            // sets may come from different jaws.
            var boneReductionLayers = jaw.AllPartsOfType(ToothPartType.SurgicalGuideFreeformBoneReductionLayer);
            var boneReductionLayerIsUpper = boneReductionLayers.Any(p => p.IsUpper == true);
            var boneReductionLayerIsLower = boneReductionLayers.Any(p => p.IsLower == true);

            // Upper is checked before lower. E.g. an upper bone reduction layer with only a lower
            // nerve present returns true; a risk structure marked as in both jaws satisfies either
            // side.
            if (boneReductionLayerIsUpper == true && boneReductionPartsOnJaw.Any(o => o.IsUpper == true || o.IsInBothJaws == true) == false)
            {
                // Exists a bone reduction layer in upper jaw, but no bony structure is located on the jaw:
                return true; // Risk structures (for a layer in upper jaw) are missing!
            }
            else if (boneReductionLayerIsLower == true && boneReductionPartsOnJaw.Any(o => o.IsLower == true || o.IsInBothJaws == true) == false)
            {
                //  Exists a bone reduction layer in lower jaw, but no bony structure is located on the jaw:
                return true; // Risk structures (for a layer in lower jaw) are missing!
            }

            // No bone reduction layer exists, or risk structures match the jaws where bone reduction layers are located:
            return false;
        }

        #endregion

        #region Implant and drill protocol related checks (general misplacement and specific collision/distance issues)

        /// <summary>
        /// Builds a detached tooth holding a preview of implant plus drill for one protocol step,
        /// or null when the step has no drill or preview generation fails (the failure is logged).
        /// </summary>
        static Tooth GenerateDrillProtocolStepPreview(Tooth tooth, ProtocolStep step, Scene tempScene)
        {
            if (step.DrillIdentifierSpecified == false)
            {
                return null; // Can't generate anything without drill
            }

            // The new Jaw is created with a null scene, so the preview tooth with the same number
            // is not part of the patient's real jaw.
            var tempTooth = new Jaw((DentalData.Scene)null).GetOrCreateByNumber(tooth.ToothNumber);

            var surgicalGuideConfigurationForPreview                = tooth.SurgicalGuideConfiguration.CloneShallow(); // Configure SGC in a temporary object, don't mess with the existing one
            // A shallow clone alone would still share the DrillProtocol instance, so setting
            // CurrentProtocolStep next would change the original; the deep clone keeps that change
            // on the copy.
            surgicalGuideConfigurationForPreview.DrillProtocol      = surgicalGuideConfigurationForPreview.DrillProtocol.CloneDeep() as DrillProtocol; // Clone drill protocol object to not mess with the existing one
            surgicalGuideConfigurationForPreview.DrillProtocol.CurrentProtocolStep = step; // Add the current protocol step to drill protocol object
            
            // Universal sleeves don't fall back to the first drill, so only the step's own drill
            // is shown; the implant is copied rather than reloaded, and the handle is aligned to
            // the Y axis.
            var previewService = new ImplantAndToolsPreviewService()
                                 {
                                     GuideComponents = surgicalGuideConfigurationForPreview, 
                                     Implant = tooth.ImplantConfigs.ImplantForImplantPlanningConfig,

                                     DefaultToFirstDrillIfUniversalSleeve = false,
                                     CopyImplantInsteadOfReloading = true,
                                     TargetAxisForHandle = Vec3.AxisY
                                 };
            var generatePreviewResult                               = previewService.GeneratePreview(tempScene, tempTooth);  // GeneratePreview() will use SGC.DrillProtocol.CurrentProtocolStep to generate preview!

            if (generatePreviewResult.Success == false)
            {
                ErrorReporting.AddSessionEvent("GenerateDrillProtocolStepPreview(GeneratePreview result is not success)" + Environment.NewLine + generatePreviewResult.GetErrorMessage());
                return null;
            }

            return tempTooth;
        }

        /// <param name="tooth">Tooth is expected to contain implant and sleeved drill to check (bundled as SurgicalDrillAssembly)</param>
        public static ImplantAndDrillProtocolDrillCheckResult CheckImplantAndDrillProtocolDrillInProtocolStep(Tooth tooth)
        {
            var implant = tooth[ToothPartType.Implant] as PlanningImplant;
            var handle = tooth[ToothPartType.SurgicalDrillAssembly];
            
            if (implant == null || handle == null)
            {
                return new ImplantAndDrillProtocolDrillCheckResult(ImplantAndDrillProtocolDrillCheckResult.ImplantAndDrillProtocolDrillCheckResultType.MissingParts, tooth);
            }

            var referenceStartPoint = implant.ApicalCenterPoint;
            var axisHandleUp        = implant.AxisUp;
            
            var handleBoundingBoxO  = handle.BoundingBoxO;

            // Check for overdrilling (use up-ray):
            Ray rayUp   = new Ray(referenceStartPoint, -axisHandleUp);
            double tUp          = 0, tUp_forced  = 0;
            
            // Overdrilling is tested first, so if both rays would hit the box the step is reported
            // as overdrilling only.
            if (handleBoundingBoxO.IntersectRay(rayUp, ref tUp, ref tUp_forced))
            {
                return new ImplantAndDrillProtocolDrillCheckResult(ImplantAndDrillProtocolDrillCheckResult.ImplantAndDrillProtocolDrillCheckResultType.Overdrilling,
                                                                    tooth, tUp, tUp_forced, tUp_forced);
            }

            // Check for underdrilling (use down-ray):
            Ray rayDown   = new Ray(referenceStartPoint, axisHandleUp);
            double tDown        = 0, tDown_forced = 0;

            if (handleBoundingBoxO.IntersectRay(rayDown, ref tDown, ref tDown_forced))
            {
                return new ImplantAndDrillProtocolDrillCheckResult(ImplantAndDrillProtocolDrillCheckResult.ImplantAndDrillProtocolDrillCheckResultType.Underdrilling,
                                                                    tooth, tDown, tDown_forced, tDown);
            }

            return null;
        }

        /// <summary>
        /// Runs the drill check for every protocol step that names a drill and returns the
        /// prioritized findings, or an empty list on invalid input or when no step has a drill.
        /// </summary>
        public static List<ImplantAndDrillProtocolDrillCheckResult> CheckImplantAndDrillProtocolDrillIssues(Tooth primaryTooth, Scene tempScene)
        {
            /* Algorithm:
             * 1. Check that primaryTooth, primaryTooth.ImplantConfig and primaryTooth.SurgicalGuideConfiguration.DrillProtocol, and tempScene are valid instances.
             *    -> Exit if any of them is not valid.
             * 2. For each DrillIdentifierSpecified entry in DrillProtocol, generate a preview copy of primaryTooth (use tempScene for this) with a copy of SurgicalGuideConfiguration.
             * 3. In that copy, the drill is assembled as configured in the step.
             * 4. Perform each individual check for each type of collision in the drill protocol.
             * 5. Return non-empty list if there are results, otherwise empty list.
             */

            if (primaryTooth == null
             || primaryTooth.ImplantConfig == null
             || primaryTooth.SurgicalGuideConfiguration == null
             || primaryTooth.SurgicalGuideConfiguration.DrillProtocol == null
             || tempScene == null)
            {
                return new List<ImplantAndDrillProtocolDrillCheckResult>();
            }

            // A ConcurrentBag is needed because the parallel loop below adds results from several
            // threads at once.
            ConcurrentBag<ImplantAndDrillProtocolDrillCheckResult> results = new ConcurrentBag<ImplantAndDrillProtocolDrillCheckResult>();

            // 1/2: Get all steps:
            var protocolStepsToCheck = primaryTooth.SurgicalGuideConfiguration.DrillProtocol.ProtocolSteps
                                                                                             .Where(step => step.DrillIdentifierSpecified == true).ToList();
            if (protocolStepsToCheck.Count == 0)
            {
                return new List<ImplantAndDrillProtocolDrillCheckResult>();
            }

            // These library properties are read once before the parallel loop, so any
            // initialization their getters perform happens on the calling thread rather than
            // inside concurrent workers.
            var _ = Config.KitLibrary;
            _ = Config.SleeveLibrary;
            _ = Config.ProtocolLibrary;

            // 3: Configure drill and perform test:
            Parallel.ForEach(protocolStepsToCheck, (step) => // This one runs for each step in the list
            {
                var tempTooth = GenerateDrillProtocolStepPreview(primaryTooth, step, tempScene);

                // A failed preview is recorded as MissingParts for that step, carrying a null
                // tooth.
                if (tempTooth == null)
                {
                    results.Add(new ImplantAndDrillProtocolDrillCheckResult(ImplantAndDrillProtocolDrillCheckResult.ImplantAndDrillProtocolDrillCheckResultType.MissingParts, tempTooth));
                    return;
                }

                var result = CheckImplantAndDrillProtocolDrillInProtocolStep(tempTooth);
                if (result == null)
                {
                    return;
                }
                
                results.Add(result);
            });

            // Result order is every MissingParts entry, then every Overdrilling entry; within each
            // type the order follows bag enumeration, not step order.
            List<ImplantAndDrillProtocolDrillCheckResult> prioritizedResults = new List<ImplantAndDrillProtocolDrillCheckResult>();
            prioritizedResults.AddRange(results.Where(r => r.Type == ImplantAndDrillProtocolDrillCheckResult.ImplantAndDrillProtocolDrillCheckResultType.MissingParts));
            prioritizedResults.AddRange(results.Where(r => r.Type == ImplantAndDrillProtocolDrillCheckResult.ImplantAndDrillProtocolDrillCheckResultType.Overdrilling));

            var underdrillingResults = results.Where(r => r.Type == ImplantAndDrillProtocolDrillCheckResult.ImplantAndDrillProtocolDrillCheckResultType.Underdrilling).ToList();
            // Underdrilling is reported only if every checked step underdrilled; e.g. distances
            // 2.0, 0.5 and 1.2 over three steps yield one result with 0.5, while two underdrilling
            // steps out of three yield none.
            if (underdrillingResults.Count == protocolStepsToCheck.Count)
            {
                // Aggregated result from underdrillingResults contains only drills that all banged the 'underdrilling' issue, so the minimum distance is the best answer that is availble
                var underdrillingResult = underdrillingResults.Aggregate(underdrillingResults.First(), (result, next) => next.Distance < result.Distance ? next : result);
                prioritizedResults.Add(underdrillingResult);
            }
            
            // Generate log messages:
            foreach (var result in prioritizedResults)
            {
                ErrorReporting.AddSessionEvent(result.IssueTraceMessage);
            }

            return prioritizedResults;
        }

        /// <summary>
        /// Convenience overload that creates, initializes and finally disposes its own temporary
        /// scene for the check. A null tooth returns an empty list.
        /// </summary>
        public static List<ImplantAndDrillProtocolDrillCheckResult> CheckImplantAndDrillProtocolDrillIssues(Tooth tooth)
        {
            if (tooth == null)
            {
                return new List<ImplantAndDrillProtocolDrillCheckResult>();
            }

            // The whole check runs inside a BenchmarkToken scope labelled with this method name.
            using (new BenchmarkToken("ImplantPlanningHelper.CheckImplantAndDrillProtocolDrillIssues.Tooth"))
            {
                using (var s = new Scene())
                {
                    s.Initialize();
                    return CheckImplantAndDrillProtocolDrillIssues(tooth, s);
                }
            }
        }

        #endregion
    }
}
