/*
 * Mirrors objects from the primary 3D scene into this view's secondary scene and keeps each pair
 * consistent. AddObject decides per object whether to clone it through secondaryView, build a
 * dedicated secondary counterpart (implant, anchor pin, nerve, safety-distance or collision
 * volume) or create a plain ToothPart sharing the primary's mesh. It then copies naming, colors
 * and flags and, in panoramic views, maps geometry into panorama coordinates. Secondary parts are
 * grouped by tooth number in SecondaryTeeth, and the primary-to-secondary mapping lives in
 * secondaryView, which GetSecondary and GetPrimary query. RemoveObject undoes tooth membership,
 * mesh sharing and attachment before dropping the pair, and the mouse-collider methods enable
 * picking on a secondary implant or pin only while its primary is focused and it is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;
using DentalData.Implants;
using System.Diagnostics;
using DentalConfig;
using System.Xml.Serialization;
using DentalData.Surgery;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib {
	public partial class ImplantPlanningView : UserControl {

        #region // methods

        /// <summary>
        /// Returns the secondary object for a primary, creating it if needed, or null when no
        /// secondary view exists or the object is not to be shown here (disallowed tooth part type,
        /// any CanvasObject, or a type not allowed in panoramics when this view is panoramic).
        /// </summary>
        public ViewerObject AddObject(ViewerObject primaryViewerObject) {

            if (secondaryView == null) return null;
            // An existing pair is returned unchanged, so calling AddObject twice for the same
            // primary creates only one secondary.
            if (GetSecondary(primaryViewerObject) != null) return GetSecondary(primaryViewerObject);

            var toothPart = primaryViewerObject as ToothPart;

            // Only tooth parts are filtered by type here; other viewer objects pass, with
            // toothPart left null.
            if (toothPart != null && !ToothPartTypeCollection.AllowedInImplantPlanningsSecondaryViews.Contains(toothPart.PartType))
                return null;

            ViewerObject viewerObject = null;

            //we can not/don't need to cone-beam-an canvas objects
            if (primaryViewerObject is CanvasObject)
                return null;

            // The panoramic filter is applied on top of the general secondary-view filter, so a
            // type must be in both lists to appear in a panoramic view.
            if (this.IsPanoramic && toothPart != null && !ToothPartTypeCollection.AllowedInPanoramics.Contains(toothPart.PartType))
                return null;

            if (primaryViewerObject is PlanningImplant planningImplant) {
                // The secondary implant is built from the primary tooth part but lives in
                // SceneSecondary; it is added to SecondaryTeeth before any mesh sharing or
                // registration with secondaryView.
                var secondaryPlanningImplant = new PlanningImplant(toothPart, this.SceneSecondary);

                this.AddPartToSecondaryTeeth(toothPart, secondaryPlanningImplant);

                // Outside panoramic views the secondary shares the primary's mesh and is attached
                // to the primary. Panoramic views skip both and get their geometry from
                // PanoramaMapMesh further down, depending on part type.
                if (!this.IsPanoramic) {
                    toothPart.SetSharedMesh(secondaryPlanningImplant, true);
                    primaryViewerObject.AttachViewerObject(secondaryPlanningImplant);
                }

                secondaryPlanningImplant.IgnoreOcclusionTransparencyDuringMouseCollision = true;
                // Outlining holds in every non-panoramic view and, in a panoramic view, only when
                // the DICOM visualization mode is not Panoramic; for example a panoramic view in
                // another DICOM mode still outlines the implant.
                secondaryPlanningImplant.IsInOutliningView = !this.IsPanoramic || this._dicomVisualizationMode != VoxelationObject.VisualizationMode.Panoramic;
                secondaryPlanningImplant.IsInImplantCrossSectionView = this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2;
                secondaryPlanningImplant.IsFocused = ImplantPlanningHelper.FocusedImplant == toothPart;
                this.secondaryView.AddObjectManualCreatedSecondary(toothPart, secondaryPlanningImplant);

                // Picking on the new implant is decided right away from the current focus, so it
                // is enabled only if its primary is already the focused implant and it is visible.
                this.UpdateImplantMouseColliderState(secondaryPlanningImplant);

                viewerObject = secondaryPlanningImplant;
            }
            else if (primaryViewerObject is AnchorPin anchorPin) {
                var secondaryAnchorPin = new AnchorPin(toothPart, this.SceneSecondary);

                this.AddPartToSecondaryTeeth(toothPart, secondaryAnchorPin);

                var primaryAnchorPin = primaryViewerObject as AnchorPin;

                // The anchor pin takes over the primary's ArtificialTooth reference; unlike the
                // implant branch, outlining depends only on whether the view is panoramic.
                secondaryAnchorPin.ArtificialTooth = primaryAnchorPin.ArtificialTooth;

                if (!this.IsPanoramic) {
                    toothPart.SetSharedMesh(secondaryAnchorPin, true);
                    primaryViewerObject.AttachViewerObject(secondaryAnchorPin);
                }

                secondaryAnchorPin.IgnoreOcclusionTransparencyDuringMouseCollision = true;
                secondaryAnchorPin.IsInOutliningView = !this.IsPanoramic;
                secondaryAnchorPin.IsInImplantCrossSectionView = this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2;
                secondaryAnchorPin.IsFocused = ImplantPlanningHelper.FocusedImplant == toothPart;
                this.secondaryView.AddObjectManualCreatedSecondary(toothPart, secondaryAnchorPin);
                viewerObject = secondaryAnchorPin;
            }
            else if (toothPart != null && toothPart is ImplantPlanningNerveObject ipno) {
                // The nerve's spline curve is mirrored first through secondaryView.AddObject, so
                // the secondary nerve wraps the secondary curve rather than the primary one; it
                // stays null when the primary nerve has no curve.
                SplineCurveDrawingInterface secondarySplineCurve = null;

                if (ipno.NerveSplineCurve != null)
                    secondarySplineCurve = secondaryView.AddObject(ipno.NerveSplineCurve) as SplineCurveDrawingInterface;

                var secondaryNerveObject = new ImplantPlanningNerveObject(SceneSecondary, secondarySplineCurve, ipno.PartType, false);

                this.AddPartToSecondaryTeeth(toothPart, secondaryNerveObject);
                // The mesh is copied from the primary instead of shared, and the up-to-date state
                // is mirrored: a fresh primary mesh marks the copy as updated, otherwise the
                // copy's mesh is invalidated so it is rebuilt.
                secondaryNerveObject.CopyMeshFrom(ipno);
                secondaryNerveObject.Radius = ipno.Radius;

                if (ipno.MeshIsUpToDate)
                    secondaryNerveObject.MeshWasUpdated();
                else secondaryNerveObject.InvalidateNerveMesh();

                secondaryNerveObject.DrawNerveMesh = ipno.DrawNerveMesh;
                secondaryNerveObject.DrawSplineCurve = ipno.DrawSplineCurve;
                // Visualization is refreshed after the draw flags are copied so it reflects the
                // primary's choice of mesh and/or spline curve.
                secondaryNerveObject.UpdateVisualization();

                secondaryNerveObject.IsActivated = ipno.IsActivated;

                secondaryNerveObject.SetRenderEffect("ClipCap");
                secondaryNerveObject.ColorSpecular = ipno.ColorSpecular;
                secondaryNerveObject.MatrixToWorld = toothPart.MatrixToWorld;
                secondaryNerveObject.RenderMaterial = toothPart.RenderMaterial;

                this.secondaryView.AddObjectManualCreatedSecondary(toothPart, secondaryNerveObject);

                this.UpdateMandibularNerveManipulationFlag();
                // Secondary nerves are never pickable in this view.
                secondaryNerveObject.IsMouseCollider = MouseColliderState.Disabled;
                viewerObject = secondaryNerveObject;
            }
            else if (toothPart != null && (toothPart is ImplantPlanningSafetyDistanceObject || toothPart is ImplantPlanningCollisionObject || toothPart is AnchorPinSafetyDistanceObject)) {
                // Safety-distance and collision volumes are built per subtype below; position,
                // opacity and colors are copied from the primary afterwards for all of them.
                ImplantPlanningToothPart volume = null;

                if (toothPart is ImplantPlanningSafetyDistanceObject) {
                    volume = new ImplantPlanningSafetyDistanceObject(this.SceneSecondary);

                    this.AddPartToSecondaryTeeth(toothPart, volume);
                    // The volume mesh is taken from the primary along with its iso level;
                    // collision color override is switched off and picking disabled, then the
                    // volume is attached to the primary tooth part.
                    volume.SetVolumeMesh(toothPart, true);
                    volume.SetVolumeMeshIsoLevel(toothPart.GetVolumeMeshIsoLevel());
                    volume.SetVolumeMeshVisualizationMode(2);
                    volume.KeepsOriginalColorEvenOnCollision = false;
                    volume.IsMouseCollider = MouseColliderState.Disabled;
                    toothPart.AttachViewerObject(volume);

                    // Links the new volume to the secondary implant whose primary owns this
                    // safety-distance object, copying that implant's collision color setting; the
                    // loop stops at the first match.
                    foreach (var planningObject in this.SceneSecondary.ViewerObjects) {
                        if (planningObject is PlanningImplant secondaryImplant) {
                            if (secondaryImplant != null) {
                                var primaryImplant = this.GetPrimary(secondaryImplant) as PlanningImplant;

                                if (primaryImplant != null && primaryImplant.SafetyDistanceObject != null && primaryImplant.SafetyDistanceObject == toothPart) {
                                    secondaryImplant.SafetyDistanceObject = volume as ImplantPlanningSafetyDistanceObject;
                                    secondaryImplant.SafetyDistanceObject.KeepsOriginalColorEvenOnCollision = primaryImplant.KeepsOriginalColorEvenOnCollision;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (toothPart is AnchorPinSafetyDistanceObject) {
                    volume = new AnchorPinSafetyDistanceObject(this.SceneSecondary);

                    this.AddPartToSecondaryTeeth(toothPart, volume);
                    volume.SetVolumeMesh(toothPart, true);
                    volume.SetVolumeMeshIsoLevel(toothPart.GetVolumeMeshIsoLevel());
                    volume.SetVolumeMeshVisualizationMode(2);
                    volume.KeepsOriginalColorEvenOnCollision = false;
                    volume.IsMouseCollider = MouseColliderState.Disabled;
                    toothPart.AttachViewerObject(volume);

                    // Same linking as for implants, but for the secondary anchor pin whose primary
                    // owns this safety-distance object.
                    foreach (var planningObject in this.SceneSecondary.ViewerObjects) {
                        if (planningObject is AnchorPin secondaryPin) {
                            if (secondaryPin != null) {
                                var primaryPin = this.GetPrimary(secondaryPin) as AnchorPin;

                                if (primaryPin != null && primaryPin.SafetyDistanceObject != null && primaryPin.SafetyDistanceObject == toothPart) {
                                    secondaryPin.SafetyDistanceObject = volume as AnchorPinSafetyDistanceObject;
                                    secondaryPin.SafetyDistanceObject.KeepsOriginalColorEvenOnCollision = primaryPin.KeepsOriginalColorEvenOnCollision;
                                    break;
                                }
                            }
                        }
                    }
                }
                else if (toothPart is ImplantPlanningCollisionObject) {
                    // A collision volume only gets the primary's part type here; it shares no mesh
                    // and is not attached to the primary.
                    volume = new ImplantPlanningCollisionObject(this.SceneSecondary);

                    this.AddPartToSecondaryTeeth(toothPart, volume);
                    volume.PartType = toothPart.PartType;
                }

                this.secondaryView.AddObjectManualCreatedSecondary(toothPart, volume);

                if (volume != null) {
                    volume.MatrixToWorld = toothPart.MatrixToWorld;
                    volume.Opacity = toothPart.Opacity;
                    volume.SetColorDiffuseAndSpecular(toothPart.ColorDiffuse);
                    volume.ColorAmbient = toothPart.ColorAmbient;
                }

                viewerObject = volume;
            }
            else if (toothPart == null || primaryViewerObject is DicomScan || primaryViewerObject is SplineCurveDrawingInterface || (toothPart != null && ToothPartTypeCollection.ToothPartTypesToCloneInSecondaryViews.Contains(toothPart.PartType))) {
                viewerObject = this.secondaryView.AddObject(primaryViewerObject);
                this.AddPartToSecondaryTeeth(toothPart, viewerObject as ToothPart);
            }
            else {
                // Any other tooth part gets a plain ToothPart of the same type, added as a child
                // of the primary and given a shared mesh, then registered with secondaryView by
                // hand.
                viewerObject = new ToothPart(toothPart.PartType, this.SceneSecondary);
                this.AddPartToSecondaryTeeth(toothPart, viewerObject as ToothPart);

                primaryViewerObject.ChildObjectAdd(viewerObject, true);

                MeshFactoryDotNet.CreateSharedMesh(primaryViewerObject, viewerObject, true);
                secondaryView.AddObjectManualCreatedSecondary(primaryViewerObject, viewerObject);
            }

            if (viewerObject == null) return null;

            // Every secondary keeps the primary's file name but has serialization disabled.
            viewerObject.FileName = primaryViewerObject.FileName;
            viewerObject.SerializationDisabled = true;

            // For example a primary named "Implant36" shown in an ImplantCrossSection view gets
            // "Implant36_ImplantCrossSection".
            viewerObject.NameShort = primaryViewerObject.NameShort + "_" + this.ImplantPlanningViewType.ToString();

            if (toothPart != null && toothPart is ImplantPlanningReferenceDirectionObject) {
                viewerObject.LineThickness = toothPart.LineThickness;
            }

            this.UpdateOutlineThickness(viewerObject as ToothPart);

            // By operator precedence this reads (no tooth part and not a DICOM scan) or (a
            // PanoramaMap tooth part); such objects skip all density, color, panorama and
            // outlining setup below.
            if (toothPart == null && !(primaryViewerObject is DicomScan) || toothPart != null && toothPart.PartType == ToothPartType.PanoramaMap)
                return viewerObject;

            // A DICOM clone receives the primary's density reference values for bone, metal, soft
            // tissue and teeth, so both scans use the same reference values for these tissues.
            if (viewerObject is DicomScan dicomObject) {
                DicomScan primaryDicomScan = (DicomScan)primaryViewerObject;

                ((VoxelationObject)dicomObject).SetDensityReferenceValue(VoxelationObject.density_t.bone, ((VoxelationObject)primaryDicomScan).GetDensityReferenceValue(VoxelationObject.density_t.bone));
                ((VoxelationObject)dicomObject).SetDensityReferenceValue(VoxelationObject.density_t.metal, ((VoxelationObject)primaryDicomScan).GetDensityReferenceValue(VoxelationObject.density_t.metal));
                ((VoxelationObject)dicomObject).SetDensityReferenceValue(VoxelationObject.density_t.softtissue, ((VoxelationObject)primaryDicomScan).GetDensityReferenceValue(VoxelationObject.density_t.softtissue));
                ((VoxelationObject)dicomObject).SetDensityReferenceValue(VoxelationObject.density_t.teeth, ((VoxelationObject)primaryDicomScan).GetDensityReferenceValue(VoxelationObject.density_t.teeth));

            }
            else {
                var partType = toothPart.PartType;

                // The listed types skip the visibility/opacity event hookup and the mesh-sharing
                // rules below; they were already set up by their own branch or need no shared
                // mesh.
                switch (partType) {
                    case ToothPartType.ImplantDrilled:
                    case ToothPartType.NerveMandibularDentalCanal:
                    case ToothPartType.NerveInferiorMandibularStem:
                    case ToothPartType.WireGraft:
                    case ToothPartType.WireUpperJaw:
                    case ToothPartType.AnchorPin:
                        break;
                    default:
                        ImplantPlanningHelper.AddOrRemoveVisibilityOrOpacityChangedEventToViewerObject(toothPart, true);

                        // Outside panoramic views the listed types share and attach to the
                        // primary's mesh, and outline-only types are drawn as intersection lines
                        // without picking.
                        if (!this.IsPanoramic) {
                            if (ToothPartTypeCollection.ImplantPlanningAttachToPrimaryObjectsAndShareMeshInSecondaryViews.Contains(partType)) {
                                viewerObject.IgnoreOcclusionTransparencyDuringMouseCollision = true;
                                toothPart.SetSharedMesh(viewerObject, true);
                                toothPart.AttachViewerObject(viewerObject);
                            }

                            if (ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews.Contains(partType)) {
                                viewerObject.SetRenderEffect("IntersectionLine");
                                viewerObject.IsMouseCollider = MouseColliderState.Disabled;
                            }
                        }
                        else if (ToothPartTypeCollection.RegisterOntoTheseInRegisterDicomProcessor.Contains(partType) || ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides.Contains(partType)) {
                            // In panoramic views, registration targets and base meshes for
                            // bone-supported guides share the primary's mesh and are drawn
                            // unclipped.
                            viewerObject.IgnoreOcclusionTransparencyDuringMouseCollision = true;
                            viewerObject.AlwaysDrawUnclipped = true;
                            toothPart.SetSharedMesh(viewerObject, true);
                        }
                        break;
                }

                // A null color asks for the type-based default of the secondary.
                this.ChangeSecondaryToothPartColor(toothPart, null);

                if (toothPart is ImplantPlanningToothPart primaryPlanningPart && viewerObject is ImplantPlanningToothPart secondaryPlanningPart) {
                    // Safety-distance volumes keep the false collision color override set when
                    // they were created; the other planning parts copy it, and all copy collision
                    // and focus state.
                    if (!(secondaryPlanningPart is ImplantPlanningSafetyDistanceObject) && !(secondaryPlanningPart is AnchorPinSafetyDistanceObject)) {
                        secondaryPlanningPart.KeepsOriginalColorEvenOnCollision = primaryPlanningPart.KeepsOriginalColorEvenOnCollision;
                    }

                    secondaryPlanningPart.IsColliding = primaryPlanningPart.IsColliding;
                    secondaryPlanningPart.IsFocused = primaryPlanningPart.IsFocused;
                }

                if (toothPart != null && toothPart is ImplantPlanningReferenceDirectionObject ipro) {
                    // The secondary's ambient color is copied from the primary and then reused as
                    // its diffuse and specular color.
                    var secondaryToothPart = GetSecondary(toothPart);

                    if (secondaryToothPart != null) {
                        secondaryToothPart.ColorAmbient = toothPart.ColorAmbient;
                        secondaryToothPart.SetColorDiffuseAndSpecular(secondaryToothPart.ColorAmbient);
                    }

                    // Iterates over a copy because axes are removed from ipro.axis inside the
                    // loop; only axes belonging to this view's viewer are disposed, so axes in
                    // other views survive.
                    var axesToRemove = new List<CanvasObject>();
                    axesToRemove.AddRange(ipro.axis);

                    foreach (var axis in axesToRemove) {
                        if (axis.Viewer == viewerObject.Viewer) {
                            axis.Dispose();
                            ipro.axis.Remove(axis);
                        }
                    }

                    axesToRemove.Clear();

                    // A fresh direction axis is built for every view type except Scan, using the
                    // primary's handle pair and visibility.
                    if (this.ImplantPlanningViewType != ImplantPlanningViewType.Scan) {
                        var axis = ImplantPlanningHelper.CreateDirectionAxis(viewerObject, ipro.Handles.Key, ipro.Handles.Value);
                        axis.Visible = ipro.Visible;
                        ipro.axis.Add(axis);
                    }
                }

                if (this.IsPanoramic) {
                    switch (toothPart.PartType) {
                        case ToothPartType.NerveMandibularDentalCanal:
                        case ToothPartType.NerveInferiorMandibularStem:
                            {
                                // The secondary nerve curve is tied to the panorama, then each of
                                // its control points is mapped with GetSecondaryCoordinate into
                                // panorama coordinates.
                                this.DicomObject.AssociateSplineCurveWithPanorama(((ImplantPlanningNerveObject)viewerObject).NerveSplineCurve);

                                var secondaryNerveObject = viewerObject as ImplantPlanningNerveObject;

                                var primarysplineCurveControlPoints = secondaryNerveObject.NerveSplineCurve.ControlPoints;

                                for (int i = 0; i < primarysplineCurveControlPoints.Count; i++) {
                                    var cp = primarysplineCurveControlPoints[i];
                                    var transformedCP = this.GetSecondaryCoordinate(cp);
                                    primarysplineCurveControlPoints[i] = transformedCP;
                                }

                                // The curve is rebuilt from the mapped points with one AxisZ
                                // normal per point, so both lists passed to AddControlPoints have
                                // the same count.
                                secondaryNerveObject.NerveSplineCurve.ClearControlPoints();
                                var normals = new List<Vec3>();

                                for (int i = 0; i < primarysplineCurveControlPoints.Count; i++) {
                                    normals.Add(Vec3.AxisZ);
                                }

                                secondaryNerveObject.NerveSplineCurve.AddControlPoints(primarysplineCurveControlPoints, normals);
                                PanoramaMapMesh.UpdateTransformedMesh(DicomObject, viewerObject, toothPart, true, false);
                            }
                            break;
                        case ToothPartType.ImplantDrilled:
                            // Implants are transformed with the third flag false, while nerves and
                            // the guide parts below pass true.
                            PanoramaMapMesh.UpdateTransformedMesh(DicomObject, viewerObject, toothPart, false, false);
                            break;
                        case ToothPartType.AnchorPinBase:
                        case ToothPartType.DrillKeyBite:
                        case ToothPartType.DrillKeyRefMesh:
                        case ToothPartType.AnchorPin:
                            PanoramaMapMesh.UpdateTransformedMesh(DicomObject, viewerObject, toothPart, true, false);
                            break;

                        default:
                            // Throws only under an attached debugger; in normal runs a disallowed
                            // type falls through silently.
                            if (Debugger.IsAttached && !ToothPartTypeCollection.AllowedInPanoramics.Contains(toothPart.PartType))
                                throw new Exception("This ToothPartType is not allowed in panoramics: " + toothPart.PartType.ToString());
                            break;
                    }

                    // In panoramic views registration targets, guide base meshes and both kinds of
                    // safety-distance objects lose picking and are drawn as panorama intersection
                    // lines.
                    if (ToothPartTypeCollection.RegisterOntoTheseInRegisterDicomProcessor.Contains(toothPart.PartType) || ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides.Contains(toothPart.PartType) || toothPart.PartType == ToothPartType.SafetyDistanceObject || toothPart.PartType == ToothPartType.AnchorPinSafetyDistanceObject) {
                        viewerObject.IsMouseCollider = MouseColliderState.Disabled;
                        this.DicomObject.AssignPanoramaIntersectionLineRenderEffectToMesh(viewerObject);
                    }
                }

                // Outline-only types are forced to full opacity, and both outline types trigger a
                // refresh of the outlining render effect.
                if (ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews.Contains(toothPart.PartType)) {
                    viewerObject.Opacity = 1.0;
                }

                if (ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews.Contains(toothPart.PartType) || ToothPartTypeCollection.DrawableAs3dOrOutliningInSecondaryViews.Contains(toothPart.PartType)) {
                    UpdateOutliningRenderEffect();
                }
            }

            return viewerObject;
        }

        /// <summary>
        /// Registers a secondary part with the secondary teeth matching the primary part's tooth
        /// numbers, creating missing teeth; nothing happens if either part is null.
        /// </summary>
        private void AddPartToSecondaryTeeth(ToothPart primaryToothPart, ToothPart secondaryToothPart) {
            if (primaryToothPart == null || secondaryToothPart == null) return;

            // A secondary that already belongs to teeth has RemovePart called on it before it is
            // added again below.
            if (secondaryToothPart.Teeth.Count > 0)
                secondaryToothPart.RemovePart();

            // Lookup and creation of teeth happen under a lock on SecondaryTeeth, so two callers
            // locking it cannot both create a tooth with the same number.
            lock (SecondaryTeeth) {
                foreach (var primaryTooth in primaryToothPart.Teeth) {
                    // Example: a primary part on teeth 36 and 37 with only 36 in SecondaryTeeth
                    // reuses 36, creates and stores 37, and adds the secondary part to both.
                    var secondaryTooth = SecondaryTeeth.FirstOrDefault(t => t.ToothNumber == primaryTooth.ToothNumber);

                    if (secondaryTooth == null) {
                        secondaryTooth = new Tooth(primaryTooth.ToothNumber);
                        SecondaryTeeth.Add(secondaryTooth);
                    }

                    // The part is added to a tooth only if it is not already listed under that
                    // tooth number; the tooth's implant setup and jaw are updated either way.
                    if (!secondaryToothPart.Teeth.Any(t => t.ToothNumber == secondaryTooth.ToothNumber))
                        secondaryTooth.AddPart(secondaryToothPart);

                    secondaryTooth.ImplantConfigSetup = primaryTooth.ImplantConfigSetup;
                    secondaryTooth.Jaw = Jaw;
                }
            }
        }

        /// <summary>
        /// Removes the secondary of a primary object; null input, a missing secondary view or a
        /// primary without a secondary do nothing.
        /// </summary>
        public void RemoveObject(ViewerObject vo) {

            if (secondaryView == null || vo == null) return;
            // Passing a secondary object instead of its primary throws only under an attached
            // debugger.
            if (Debugger.IsAttached && vo.Viewer == SceneSecondary) throw new Exception("Do not remove secondary!");
            if (this.GetSecondary(vo) == null) return;



            var primaryToothPart = vo as ToothPart;
            var secondaryToothPart = this.GetSecondary(vo) as ToothPart;

            // Tooth membership, shared mesh and attachment are undone before secondaryView drops
            // the pair, while GetSecondary can still find the secondary.
            if (primaryToothPart != null && secondaryToothPart != null) {
                if (secondaryToothPart.Tooth != null)
                    secondaryToothPart.Tooth.RemovePart(secondaryToothPart);

                if (!this.IsPanoramic && ToothPartTypeCollection.ImplantPlanningAttachToPrimaryObjectsAndShareMeshInSecondaryViews.Contains(primaryToothPart.PartType)) {
                    this.GetSecondary(vo).SetMeshFrom(null, false, true);
                    primaryToothPart.DeattachViewerObject(secondaryToothPart);
                }
                // The tracked implant is cleared when the removed primary is the drilled implant
                // this implant-dependent view follows.
                if (this.IsImplantDependent && vo == this.ImplantToothPart && primaryToothPart.PartType == ToothPartType.ImplantDrilled) {
                    this.ImplantToothPart = null;
                }
            }
            this.secondaryView.RemoveObject(vo);

            if (primaryToothPart != null && secondaryToothPart != null) {
                switch (primaryToothPart.PartType) {
                    case ToothPartType.NerveMandibularDentalCanal:
                    case ToothPartType.NerveInferiorMandibularStem:

                        if (vo is ImplantPlanningNerveObject nerveObject && nerveObject.NerveSplineCurve != null) {
                            // Removes the nerve's spline curve secondary through a recursive call
                            // and returns, skipping any later steps.
                            this.RemoveObject(nerveObject.NerveSplineCurve);
                            return;
                        }
                        break;
                    case ToothPartType.ImplantDrilled:
                        // When the view's tracked implant is removed, a set focus is cleared;
                        // otherwise the tracked implant itself is cleared.
                        if (this.IsImplantDependent && this.ImplantToothPart != null && (this.ImplantToothPart == vo)) {
                            if (ImplantPlanningHelper.FocusedImplant != null) {
                                ImplantPlanningHelper.FocusedImplant = null;
                            }
                            else {
                                this.ImplantToothPart = null;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Recolors the secondary of a primary tooth part: an explicit color is applied directly,
        /// otherwise a default is chosen by part type; nothing happens without a secondary
        /// ToothPart.
        /// </summary>
        public void ChangeSecondaryToothPartColor(ToothPart primaryToothPart, System.Drawing.Color? newColor) {

            var secondary = this.GetSecondary(primaryToothPart);

            var secondaryToothPart = secondary as ToothPart;

            if (primaryToothPart == null || secondary == null || secondaryToothPart == null)
                return;

            if (newColor != null) {
                secondary.SetColorDiffuseAndSpecular(newColor.Value);
                return;
            }

            switch (secondaryToothPart.PartType) {
                // Implants and anchor pins keep their current colors here.
                case ToothPartType.ImplantDrilled:
                case ToothPartType.AnchorPin:
                    break;
                // Sleeves, drill key parts, stagger and bearing meshes and safety-distance objects
                // share one outlining color from the configuration.
                case ToothPartType.DrillKeyRotationMesh:
                case ToothPartType.DrillKeyRunCube:
                case ToothPartType.StaggerMesh:
                case ToothPartType.GuidingSleeveBearingMesh:
                case ToothPartType.GuidingSleeve:
                case ToothPartType.DrillKeyBar:
                case ToothPartType.DrillSleeve:
                case ToothPartType.AnchorPinSleeve:
                case ToothPartType.AnchorPinSleeveBearingMesh:
                case ToothPartType.SafetyDistanceObject:
                    secondary.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningSpecialOutliningColorSecondaryViews"));
                    break;
                case ToothPartType.DrillKeyBite:
                    secondary.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                    break;
                case ToothPartType.AnchorPinBase:
                    secondary.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                    break;
                default:
                    // this also initializes the alpha-values!
                    secondaryToothPart.SetColorAndOpacityByType();
                    break;
            }
        }

        /// <summary>
        /// Returns null when this view has no secondary view; otherwise the lookup is delegated to
        /// secondaryView.
        /// </summary>
        public ViewerObject GetSecondary(ViewerObject primary) {

            if (secondaryView == null) return null;

            return secondaryView.GetSecondary(primary);
        }

        /// <summary>
        /// Reverse lookup of GetSecondary, also null when there is no secondary view.
        /// </summary>
        public ViewerObject GetPrimary(ViewerObject secondary) {

            if (secondaryView == null) return null;

            return secondaryView.GetPrimary(secondary);
        }

        /// <summary>
        /// Recomputes picking for every object in the secondary scene; objects that are not
        /// planning parts become null through the cast and are skipped by the callee.
        /// </summary>
        public void UpdateImplantMouseColliderStates() {
            foreach (var viewerObject in this.SceneSecondary.ViewerObjects)
                this.UpdateImplantMouseColliderState(viewerObject as ImplantPlanningToothPart);
        }

        private void UpdateImplantMouseColliderState(ImplantPlanningToothPart part) {
            // Only anchor pins and implants are handled; null also returns here, since the type
            // test fails for null.
            if (!(part is AnchorPin) && !(part is PlanningImplant)) return;
            // Anchor pins that allow freeforming keep their current collider state.
            if (part != null && part.PartType == ToothPartType.AnchorPin && part.FreeformingAllowed)
                return;

            // The && chain is evaluated before the conditional operator: picking is enabled only
            // when an implant is focused, it is this part's primary, and the part is visible to
            // the user.
            part.IsMouseCollider = ImplantPlanningHelper.FocusedImplant != null && ImplantPlanningHelper.FocusedImplant == this.GetPrimary(part) && this.IsImplantVisibleToUser(part) ? MouseColliderState.Enabled : MouseColliderState.Disabled;
        }

        #endregion
    }
}
