/*
 * Handles mouse input in the secondary scene of an implant planning view, and also places the
 * small orientation preview volume and keeps its inner threshold in step with the density
 * settings. A right-button or middle-button press starts a scroll or side-scroll drag:
 * SceneSecondary_MouseDown stores the cursor positions, hides the cursor and widgets, and sets
 * _lastScrollingMousePosition, which SceneSecondary_MouseMove uses both as the "drag active" flag
 * and as the origin of each pixel delta, until SceneSecondary_MouseUp or SceneSecondary_MouseLeave
 * resets it. A left press on another view's intersection marker sphere sets
 * _otherViewToManipulate, which later left-button moves use to slide or rotate that other view. A
 * middle click on an object stores _middleMouseDownPosition, and if no movement cancels it first,
 * MouseUp focuses every opened view on that point.
 */
using System;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using Screen = System.Windows.Forms.Screen;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Control = System.Windows.Forms.Control;
using UserControl = System.Windows.Controls.UserControl;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using System.Windows.Media.Media3D;
using System.Linq;
using DentalData.ImaData;
using DentalData.ImplantPlanning;
using System.Diagnostics;
using DentalData.Files;
using DentalProcessorsModelsInterface;
using System.Runtime.CompilerServices;
using System.Windows;
using DentalHelperLib.General;
using GalaSoft.MvvmLight.Command;

using GalaSoft.MvvmLight.Messaging;
using System.Windows.Controls;
using DentalGUIHelper;
using Xceed.Wpf.Toolkit;
using DentalHelperLib.GUI.Messages;
using DentalServices;
using DentalConfig.IO;
using Matrix4 = DentalBaseDotNet.Matrix4;
using Quaternion = System.Windows.Media.Media3D.Quaternion;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace DentalHelperLib
{
    /// <summary>
    /// The ImplantPlanningView class contains members and methods that are invoked by specialized classes for working with a jaw in the "implant planning" feature.
    /// </summary>
    public partial class ImplantPlanningView : UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Places the orientation preview volume near a corner of the cut rectangle, scaled about
        /// that point, or hides it when the preview is switched off. In outline mode, in panoramic
        /// views, or when the preview object is missing or disposed, it returns before any change,
        /// so the preview keeps its last matrix and visibility.
        /// </summary>
        private void UpdateSecondaryViewOrientationPreview()
        {
            if (DicomVisualizationMode == VoxelationObject.VisualizationMode.Outline || IsPanoramic || OrientationPreviewDicomObject == null || (OrientationPreviewDicomObject != null && OrientationPreviewDicomObject.IsDisposedViewerObject))
                return;

            if (ActivateOrientationPreview)
            {
                if (Jaw != null && Jaw.ImplantPlanningData != null && !Jaw.ImplantPlanningData.JawAxisLeft.isNaN_Or_Infinity && !SecondaryNormal.isNaN_Or_Infinity && !SecondaryCenter.isNaN_Or_Infinity)
                {
                    // Flipping negates both offsets below, so the preview moves to the diagonally
                    // opposite corner.
                    double dFlip = IsFlipped ? -1.0 : 1.0;

                    // Each offset is half the cut texture size less an inset of
                    // OrientationPreviewMaximumExtent times _initialCutTextureOpacitySecondary.
                    // For example, height 40, extent 10 and factor 0.5 give (20 - 5) * 1 = 15, so
                    // the point lies 15 below the center along SecondaryDirectionUp.
                    double dRectHeightRealRotated = (CutTextureHeight * 0.5 - OrientationPreviewMaximumExtent * _initialCutTextureOpacitySecondary) * dFlip;
                    double dRectWidthRealRotated = (CutTextureWidth * 0.5 - OrientationPreviewMaximumExtent * _initialCutTextureOpacitySecondary) * dFlip;
                    Vec3 vecPointRotated = SecondaryCenter - SecondaryDirectionUp * dRectHeightRealRotated + SecondaryDirectionRight * dRectWidthRealRotated;

                    // Combines the main volume's world matrix with a translation that moves its
                    // center onto the corner point and a scaling about that same point, so the
                    // shrunken copy stays anchored at the corner.
                    OrientationPreviewDicomObject.MatrixToWorld = DicomObject.MatrixToWorld * Matrix4.Translation(vecPointRotated - DicomObject.GetCenter()) * Matrix4.Scaling(OrientationPreviewDicomObjectScalingFactor, vecPointRotated);
                }
            }
            else if (OrientationPreviewDicomObject != null)
                OrientationPreviewDicomObject.Visible = false;
        }



        /// <summary>
        /// Only inner-threshold changes matter here, and only when the secondary scene, the preview
        /// and the primary volume all exist.
        /// </summary>
        private void DicomDataSettings_DensityReferenceChanged(object sender, DensityReferenceChangedEventArgs args)
        {
            if (SceneSecondary == null || args.ChangedReference != DensityReferenceType.InnerThreshold || OrientationPreviewDicomObject == null)
                return;


            if (PrimaryDicomObject == null)
                return;

            _orientationPreviewDicomObjectThreshold = args.newValue;
            // A null new value falls back to the primary volume's current inner threshold, so the
            // preview always gets a concrete value.
            OrientationPreviewDicomObject.IsoInnerThreshold = _orientationPreviewDicomObjectThreshold.HasValue ? _orientationPreviewDicomObjectThreshold.Value : PrimaryDicomObject.IsoInnerThreshold;

        }

        /// <summary>
        /// Starts one of two interactions on a pressed object: a left press on a marker sphere of
        /// another view type, which selects that view for dragging, or a middle click that
        /// remembers the hit point for a later focus-on-click.
        /// </summary>
        private void SceneSecondary_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull == null || ScenePrimary == null || SceneSecondary == null)
                return;

            if (!IsPanoramic && ShowViewIntersectionMarkerSecondary && argsMayBeNull.Button == MouseButtons.Left)
            {
                // Checks every view type except the main viewer and this view's own type, because
                // only markers of other views can be dragged from here.
                foreach (ImplantPlanningViewType eIPVTypeManipulateable in ListUtils.GetEnumValues<ImplantPlanningViewType>())
                {
                    if (eIPVTypeManipulateable != ImplantPlanningViewType.MainViewer && eIPVTypeManipulateable != ImplantPlanningViewType)
                    {
                        if (argsMayBeNull.ViewerObject == ViewIntersectionMarkers[(int)eIPVTypeManipulateable].Sphere1 ||
                            argsMayBeNull.ViewerObject == ViewIntersectionMarkers[(int)eIPVTypeManipulateable].Sphere2)
                        {
                            if (ImplantPlanningViewTypeCollection.ManipulationByViewIntersectionMarkerAllowed.Contains(eIPVTypeManipulateable))
                            {
                                // Any non-null value here makes later left-button moves manipulate
                                // that view; MouseUp ends the interaction by calling
                                // ResetViewIntersectionMarkerManipulation.
                                _otherViewToManipulate = ViewIntersectionMarkers[(int)eIPVTypeManipulateable].IntersectedIPV;
                                if (_otherViewToManipulate == null)
                                {
                                    if (Debugger.IsAttached)
                                        throw new Exception("ImplantPlanningView for this ViewIntersectionMarker does not exist.");
                                    // Without a target view the loop stops, and
                                    // IgnoreFurtherEvents is left unset.
                                    break;
                                }

                                // Stops objects under the mouse from being refreshed during the
                                // drag until the button is released.
                                SceneSecondary.MouseMoveHandlingDoNotForceObjectsUnderMouseUpdateUntilNextMouseUp();

                                // A panoramic target view is switched into its temporary panorama
                                // state while it is dragged.
                                if (_otherViewToManipulate.IsPanoramic)
                                    _otherViewToManipulate.SwitchTemporaryPanorama(true);

                                argsMayBeNull.IgnoreFurtherEvents = true;
                                return;
                            }
                            else if (Debugger.IsAttached)
                                throw new Exception("Manipulation of ViewIntersectionMarker in this secondary view should be possible but it not allowed by the collection.");
                        }
                    }
                }
            }
            else if (argsMayBeNull.Button == MouseButtons.Middle)
            {
                // Proceeds only when the middle button is the sole button held, so chorded presses
                // do not start a focus click.
                if (Control.MouseButtons != MouseButtons.Middle)
                    return;

                // Stores the world hit point; a middle drag or middle move in
                // SceneSecondary_MouseMove resets it to NaN, and SceneSecondary_MouseUp uses it
                // only if it is still set.
                _middleMouseDownPosition = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                argsMayBeNull.IgnoreFurtherEvents = true;
            }
            
          
        }

        private void SceneSecondary_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (ScenePrimary == null || SceneSecondary == null || argsMayBeNull == null || argsMayBeNull.ObjectPartInfo == null)
                return;

            // Reacts when the pointer is over the cut texture or over a tooth part that is not
            // drawn in outline mode, and mirrors the hit point as a cursor indicator in the
            // primary scene.
            if (CutTextureObject == argsMayBeNull.ViewerObject || (argsMayBeNull.ObjectPartInfo.ViewerObject is ToothPart && !Draw3DObjectInOutliningMode(argsMayBeNull.ObjectPartInfo.ViewerObject as ToothPart)))
            {
                UpdateCursorIndicatorInScenePrimary(argsMayBeNull.ObjectPartInfo.LocationGlobal);

                // Only the tooth-part case sets IgnoreFurtherEvents; hovering the cut texture
                // updates the indicator and leaves the event unmarked.
                if (argsMayBeNull.ObjectPartInfo.ViewerObject is ToothPart && !Draw3DObjectInOutliningMode(argsMayBeNull.ObjectPartInfo.ViewerObject as ToothPart))
                    argsMayBeNull.IgnoreFurtherEvents = true;
            }
        }

        private void SceneSecondary_MouseEnter(object sender, System.EventArgs e)
        {
            if (SceneSecondary == null)
                return;

            // Gives the secondary scene focus as soon as the pointer enters it.
            SceneSecondary.Focus();

            if (IsPanoramic)
            {
                // While the pointer is over a panoramic view, every opened view shows its panorama
                // intersection marker; SceneSecondary_MouseLeave turns them off again.
                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    ipv.ShowViewIntersectionMarkerPanoramaSecondary = true;
            }
        }

        private void SceneSecondary_MouseLeave(object sender, System.EventArgs e)
        {
            if (ScenePrimary == null || SceneSecondary == null)
                return;

            // An empty point marks that no scroll drag is active, so a drag that leaves the scene
            // ends here.
            _lastScrollingMousePosition = Point.Empty;

            // Releasing the lock undoes the cursor hiding started in SceneSecondary_MouseDown; the
            // field is nulled so a later press creates a new lock.
            if (_MouseCursorHideLock != null)
            {
                _MouseCursorHideLock.Dispose();
                _MouseCursorHideLock = null;
            }

            // Clears the custom view overlays drawn on the primary canvas and resets the
            // manipulation hints.
            ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(CustomViewTypes.CustomSecondViewArea);
            UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.None);
            
            if (IsPanoramic)
            {
                SwitchTemporaryPanorama(false);

                // disable all pano markers
                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    ipv.ShowViewIntersectionMarkerPanoramaSecondary = false;
            }

            ResetViewIntersectionMarkerManipulation();

            // Focus goes back to the primary scene only if the secondary scene still had it.
            if (SceneSecondary.Focused)
                ScenePrimary.Focus();
        }

        /// <summary>
        /// Ends whichever drag SceneSecondary_MouseDown or a marker press started, restores the
        /// cursor and widgets, and settles rotation angles after left-button work.
        /// </summary>
        private void SceneSecondary_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (ScenePrimary == null || SceneSecondary == null)
                return;

            // workaround, because on mouse down the contextmenu state is not set and thus a right click ends up in more than one, already disabled mouse up handlers (which may not be the one to actually not handle the situation...)
            if (e.Button != MouseButtons.Right && DisableContextMenuInSecondaryView && ((Control.MouseButtons & MouseButtons.Right) == MouseButtons.Right))
                SceneSecondary.SetContextMenuDisabledForNextMouseUpEvent();

            
            // Right and middle releases end a scroll or side-scroll drag.
            if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle)
            {
                // A middle click whose position survived without movement makes every opened view
                // focus on that point, converted with GetPrimaryCoordinate.
                if (_middleMouseDownPosition.isNaN == false)
                {
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        ipv.SetFocusToPosition(GetPrimaryCoordinate(_middleMouseDownPosition));
                }

                // Clears the stored click so a later release cannot reuse it.
                _middleMouseDownPosition = Vec3.NaN;


                // In views without side scrolling, SceneSecondary_MouseDown started nothing for
                // the middle button, so only the hints are reset and the widget and collider steps
                // below are skipped.
                if (e.Button == MouseButtons.Middle && ImplantPlanningViewTypeCollection.SideScrollingAllowed.Contains(ImplantPlanningViewType) == false)
                {
                    UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.None);
                    return;
                }

                _lastScrollingMousePosition = Point.Empty;

                if (_MouseCursorHideLock != null)
                {
                    // Puts the cursor back at the screen position stored at press time before the
                    // hide lock is released.
                    System.Windows.Forms.Cursor.Position = _cursorOriginalPosition;
                    _MouseCursorHideLock.Dispose();
                    _MouseCursorHideLock = null;
                }


                if (e.Button == MouseButtons.Right)
                    SwitchTemporaryPanorama(false);

                UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.None);
            }
            // case rotation around implant axis or alignment outside the rotation, just outside the area of the rotated bounding box of the views etc
            else if (e.Button == MouseButtons.Left)
            {
                // Resetting to NaN makes the next marker drag capture a fresh angle difference
                // between the two implant cross sections.
                crossectionalangledifference = double.NaN;

                // After a left release, each implant cross-section view recomputes its stored
                // rotation angle from its current normal and up direction, measured against the
                // implant's mesial axis for the first type and against occlusal cross mesial for
                // the second. This is skipped for anchor pins.
                if (WidgetObjects != null && WidgetObjects.Count > 0 && !(_implantToothPart is AnchorPin))
                {
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if (ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection)
                            ipv._cutTextureRotationAngle = ImplantAxisMesial.CalculateInnerAngleRightHandedUnsigned(ipv.SecondaryNormal, ipv.SecondaryDirectionUp);
                        else if (ipv.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                            ipv._cutTextureRotationAngle = ImplantAxisOcclusal.Cross(ImplantAxisMesial).CalculateInnerAngleRightHandedUnsigned(ipv.SecondaryNormal, ipv.SecondaryDirectionUp);
                    }
                }

                // Ends free-form manipulation: rotation around the implant axis only refreshes
                // this view's stored angle, and any other free-form type refreshes the implant
                // focus. The mode is then reset either way.
                if (ImplantPlanningViewFreeFormType != ImplantPlanningViewFreeFormType.NoFreeforming)
                {
                    if (ImplantPlanningViewFreeFormType != ImplantPlanningViewFreeFormType.RotationAroundImplantAxis)
                        UpdateImplantFocus(true, true);
                    else if (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection)
                        _cutTextureRotationAngle = ImplantAxisMesial.CalculateInnerAngleRightHandedUnsigned(SecondaryNormal, SecondaryDirectionUp);
                    else if (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                        _cutTextureRotationAngle = (ImplantAxisOcclusal.Cross(ImplantAxisMesial).GetNormalized()).CalculateInnerAngleRightHandedUnsigned(SecondaryNormal, SecondaryDirectionUp);

                    ImplantPlanningViewFreeFormType = ImplantPlanningViewFreeFormType.NoFreeforming;
                }

                // When a marker drag moved the top view, the spline controller is updated once
                // more with the automatic panoramic curve detection setting, whereas during the
                // drag it is called with false.
                if (_otherViewToManipulate != null && _otherViewToManipulate.ImplantPlanningViewType == ImplantPlanningViewType.Top && ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                    ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.MoveCutPlaneAndSplineCurveFromExternal(_otherViewToManipulate, ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.AutomaticPanoramicCurveDetection);
            }


            // Shows the widgets again that were hidden when the drag started.
            foreach (ViewerObject vo in WidgetObjects)
                vo.Visible = true;

            UpdateImplantMouseColliderStates();
            ResetViewIntersectionMarkerManipulation();

        }

        /// <summary>
        /// Starts a scroll drag for the right button or a side-scroll drag for the middle button,
        /// but only when that button is the only one held.
        /// </summary>
        private void SceneSecondary_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (ScenePrimary == null || SceneSecondary == null)
                return;

            if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle)
            {
                if (Control.MouseButtons != e.Button)
                    return;


                if (e.Button == MouseButtons.Middle && ImplantPlanningViewTypeCollection.SideScrollingAllowed.Contains(ImplantPlanningViewType) == false)
                    return;


                // The screen position is used to restore the cursor later; the local position
                // seeds the delta origin that also serves as the "drag active" flag.
                _cursorOriginalPosition = System.Windows.Forms.Cursor.Position;
                _cursorOriginalLocalPosition = e.Location;

                _lastScrollingMousePosition = e.Location;

                SceneSecondary.MouseMoveHandlingDoNotForceObjectsUnderMouseUpdateUntilNextMouseUp();

                // Created only once, so repeated presses do not stack locks;
                // SceneSecondary_MouseUp and SceneSecondary_MouseLeave dispose it.
                if (_MouseCursorHideLock == null)
                    _MouseCursorHideLock = new MouseCursorHideLock();

                // A right drag can suppress the context menu on its release and switches to the
                // temporary panorama; SceneSecondary_MouseUp switches it back.
                if (e.Button == MouseButtons.Right)
                {
                    if (DisableContextMenuInSecondaryView)
                        SceneSecondary.SetContextMenuDisabledForNextMouseUpEvent();
                    
                    SwitchTemporaryPanorama(true);
                }

            
                UpdateManipulationHintsAndOrientationPreview(e.Button == MouseButtons.Middle ? ManipulationHintType.SideScrolling : ManipulationHintType.Scrolling);

                foreach (ViewerObject vo in WidgetObjects)
                        vo.Visible = false;



                // used alternatively for both steps back or forth when clicking repeaedly on the single scrolling button
                BackScrollSteps.Clear();
                // Back scroll steps are cleared before the scroll step data is refreshed for the
                // new drag.
                UpdateScrollStepData();

               


            }
        }


        private void SceneSecondary_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (ScenePrimary == null || SceneSecondary == null)
                return;

            // Whenever the context menu is not disabled in general, each move requests that it be
            // suppressed for the next mouse up.
            if (!DisableContextMenuInSecondaryView)
                SceneSecondary.SetContextMenuDisabledForNextMouseUpEvent();

            if (_lastScrollingMousePosition != Point.Empty)
            {
                // During an active drag, only right or middle movement is processed; other buttons
                // leave the stored origin unchanged.
                if (e.Button != MouseButtons.Right && e.Button != MouseButtons.Middle)
                    return;

                if (e.Button == MouseButtons.Right)
                {
                    // Turns the pixel delta into a signed cut-rectangle move according to the
                    // configured direction. For example, with UpDown, moving the mouse from y 200
                    // to y 190 gives MoveCutRectangle(10).
                    switch (ManipulationDirection)
                    {
                        case ImplantPlanningViewManipulationDirection.UpDown:
                            MoveCutRectangle(_lastScrollingMousePosition.Y - e.Location.Y);
                            break;
                        case ImplantPlanningViewManipulationDirection.DownUp:
                            MoveCutRectangle(e.Location.Y - _lastScrollingMousePosition.Y);
                            break;
                        case ImplantPlanningViewManipulationDirection.LeftRight:
                            MoveCutRectangle(_lastScrollingMousePosition.X - e.Location.X);
                            break;
                        case ImplantPlanningViewManipulationDirection.RightLeft:
                            MoveCutRectangle(e.Location.X - _lastScrollingMousePosition.X);
                            break;
                        default:
                            // An unknown direction throws only under a debugger; otherwise it
                            // returns before the hints and the delta origin are updated.
                            if (Debugger.IsAttached)
                                throw new Exception("Unsupported manipulation direction while manipulating ImplantPlanningView (" + ManipulationDirection.ToString() + ").");
                            return;
                    }
                }
                else if (e.Button == MouseButtons.Middle && ImplantPlanningViewTypeCollection.SideScrollingAllowed.Contains(ImplantPlanningViewType))
                {
                    // Any middle drag cancels the pending focus click.
                    _middleMouseDownPosition = Vec3.NaN;

                    // Each pixel moves the center by 0.3 percent of the texture size, against the
                    // mouse direction. For example, 10 pixels to the right with width 50 gives 10
                    // * 50 * -0.003 = -1.5 along SecondaryDirectionRight, and flipping reverses
                    // the sign.
                    double dSideScrollRightDelta = (e.Location.X - _lastScrollingMousePosition.X) * CutTextureWidth * -0.003 * (IsFlipped ? -1 : 1);
                    double dSideScrollUpDelta = (e.Location.Y - _lastScrollingMousePosition.Y) * CutTextureHeight * -0.003 * (IsFlipped ? -1 : 1);
                    Vec3 vecPointSideScrolled = SecondaryCenter + SecondaryDirectionRight * dSideScrollRightDelta - SecondaryDirectionUp * dSideScrollUpDelta;

                    Vec3 vecPointSideScrolledOriginal = SecondaryCenter;

                    switch (ImplantPlanningViewType)
                    {
                        case ImplantPlanningViewType.SplineCut:
                        case ImplantPlanningViewType.SplineTangent:
                            if (Jaw == null || Jaw.ImplantPlanningData == null || !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                                return;

                            Vec3 tangent, pointAtJawRidge = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RenderPointByParameterBetween0And1(CutTexturePosition, true, out tangent);
                            Vec3 outsideDirectionFromPointAtCutToOutwardOfHead = GetOutsideDirectionForSplineAttachedView(tangent);


                            // Spline-attached views do not store the center directly; it is turned
                            // into an outward distance from the ridge point at CutTexturePosition
                            // and a height along the jaw's top axis, and RecalculateCutRectangle
                            // rebuilds the rectangle from them.
                            SecondaryCenterDistanceToJawRidge = vecPointSideScrolled.Dot(outsideDirectionFromPointAtCutToOutwardOfHead) - pointAtJawRidge.Dot(outsideDirectionFromPointAtCutToOutwardOfHead);
                            SecondaryCenterHeightDistance = vecPointSideScrolled.Dot(Jaw.ImplantPlanningData.JawAxisTop) - pointAtJawRidge.Dot(Jaw.ImplantPlanningData.JawAxisTop);

                            RecalculateCutRectangle();
                            UpdateView(true);

                            break;

                        case ImplantPlanningViewType.Custom:
                            SecondaryCenter = vecPointSideScrolled;
                            UpdateView(true);
                            PositionCustomViewHelperObjects();
                            break;
                        case ImplantPlanningViewType.ImplantCrossSection:
                        case ImplantPlanningViewType.ImplantCrossSection2:
                            SecondaryCenter = vecPointSideScrolled;
                            // Keeps the offset between the implant center and the new view center,
                            // which these views depend on.
                            centeroffset = ImplantToothPart.GetCenter() - SecondaryCenter;
                            UpdateView(true);
                            PositionCustomViewHelperObjects();

                            break;
                        default:
                            SecondaryCenter = vecPointSideScrolled;
                            UpdateView(true);
                            break;
                    }

                    // Subscribers receive the center as it was before this scroll step.
                    if (OnSideScrollingDone != null)
                        OnSideScrollingDone(this, vecPointSideScrolledOriginal);
                }

                UpdateManipulationHintsAndOrientationPreview(e.Button == MouseButtons.Middle ? ManipulationHintType.SideScrolling : ManipulationHintType.Scrolling);

                // For custom views, once the event location differs from the stored cursor
                // position by more than one pixel on either axis, the cursor is moved back there
                // and the delta origin is left unchanged. All other views advance the origin to
                // the current location.
                if (ImplantPlanningViewType == ImplantPlanningViewType.Custom && (Math.Abs(e.Location.Y - _cursorOriginalPosition.Y) > 1 || Math.Abs(e.Location.X - _cursorOriginalPosition.X) > 1))
                    System.Windows.Forms.Cursor.Position = _cursorOriginalPosition;
                else
                    _lastScrollingMousePosition = e.Location;


                // A pending movement intensity is reported once through
                // OnCutRectangleOfAlignedViewMoved and then cleared.
                if (_movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith != null)
                {
                     if(OnCutRectangleOfAlignedViewMoved != null)
                        OnCutRectangleOfAlignedViewMoved(this, _movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith.Value);

                    _movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith = null;
                }
            }
            else if (e.Button == MouseButtons.Left && _otherViewToManipulate != null)
            {
                Vec3 vecPointAtSlicedPlane = Vec3.NaN;
                // Projects the mouse onto this view's cut plane; if the ray misses, the point
                // stays NaN and the move is ignored.
                SceneSecondary.MouseRay.Intersect(new CPlane(SecondaryNormal, SecondaryCenter), ref vecPointAtSlicedPlane);

                if (vecPointAtSlicedPlane.isNaN_Or_Infinity)
                    return;

                switch (_otherViewToManipulate.ImplantPlanningViewType)
                {
                    case ImplantPlanningViewType.ImplantCrossSection:
                    case ImplantPlanningViewType.ImplantCrossSection2:

                        if(_otherViewToManipulate.ImplantToothPart == null)
                            break;
                        Vec3 vecCenterPointDifference = vecPointAtSlicedPlane - _otherViewToManipulate.ImplantToothPart.GetCenter();
                        // Anchor pins are measured against the target's up direction, and other
                        // implants against its right direction.
                        Vec3 vecCenterPointUpDirectionManipulatedView = _otherViewToManipulate.ImplantToothPart is AnchorPin ? _otherViewToManipulate.SecondaryDirectionUp : _otherViewToManipulate.SecondaryDirectionRight;

                        // If the hit point lies more than _rectangleSteps degrees away from that
                        // direction, it is reflected through the implant center (point minus twice
                        // the difference), which places it on the opposite side.
                        if (vecCenterPointUpDirectionManipulatedView.CalculateInnerAngleInDegree(vecCenterPointDifference) > _rectangleSteps)
                            vecPointAtSlicedPlane -= vecCenterPointDifference * 2.0;

                        foreach(var ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            ImplantPlanningViewType anotherImplantView =
                                _otherViewToManipulate.ImplantPlanningViewType ==
                                ImplantPlanningViewType.ImplantCrossSection
                                    ? ImplantPlanningViewType.ImplantCrossSection2
                                    : ImplantPlanningViewType.ImplantCrossSection;
                            // The angle difference between the dragged view and its counterpart is
                            // captured only once per drag, while it is NaN, and only when the two
                            // cross views are synchronized.
                            if (ipv.ImplantPlanningViewType == anotherImplantView && double.IsNaN(crossectionalangledifference) && SyncImpantCrossViews)
                            {
                                crossectionalangledifference = _otherViewToManipulate.CutTextureRotationAngle -
                                                               ipv.CutTextureRotationAngle;
                            }
                        }

                        // The counterpart keeps its captured difference. For example, with the
                        // dragged view at 30 and the counterpart at 120 the difference is -90, so
                        // a new angle of 45 sets the counterpart to 135.
                        var newrotationangle = _otherViewToManipulate.GetCutTextureRotationAngleForImplantCrossSectionViewIntersectingPoint(vecPointAtSlicedPlane, false);
                        _otherViewToManipulate.CutTextureRotationAngle = newrotationangle;

                        if (SyncImpantCrossViews)
                        {
                            foreach (var ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                            {
                                ImplantPlanningViewType anotherImplantView =
                                    _otherViewToManipulate.ImplantPlanningViewType ==
                                    ImplantPlanningViewType.ImplantCrossSection
                                        ? ImplantPlanningViewType.ImplantCrossSection2
                                        : ImplantPlanningViewType.ImplantCrossSection;
                                if (ipv.ImplantPlanningViewType == anotherImplantView)
                                {
                                    ipv.CutTextureRotationAngle = newrotationangle - crossectionalangledifference;
                                }
                            }
                        }

                        break;

                    case ImplantPlanningViewType.ImplantAxial:

                        if (_otherViewToManipulate.ImplantToothPart == null)
                            break;

                        // Keeps the axial slice passing through the implant's axis line and moves
                        // it only along its normal. For example, a hit point 4 units beyond the
                        // implant center along the normal puts the new center at the implant
                        // center plus 4 times the normal.
                        _otherViewToManipulate.SecondaryCenter = _otherViewToManipulate.ImplantToothPart.GetCenter() + _otherViewToManipulate.SecondaryNormal * (vecPointAtSlicedPlane.Dot(_otherViewToManipulate.SecondaryNormal) - _otherViewToManipulate.ImplantToothPart.GetCenter().Dot(_otherViewToManipulate.SecondaryNormal));

                        _otherViewToManipulate.UpdateView(true);
                        break;

                    case ImplantPlanningViewType.SplineCut:

                        if (!Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                            break;

                        int indexOne = -1, indexTwo = -1, indexOneRegA = -1, indexTwoRegB = -1;
                        // Finds the spline render point nearest the hit; the indices found here
                        // are recomputed after any adjustment below.
                        Vec3 vecPointAtSlicedPlanePointAtSpline = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(vecPointAtSlicedPlane, ref indexOneRegA, ref indexTwoRegB);
                        if(previousclickpoint.isNaN==false)
                        {
                           Vec3 vecPointAtSlicedPlanePointAtSpline2= Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(previousclickpoint, ref indexOne, ref indexTwo);
                           ErrorReporting.AddSessionEvent("splinepoint distance : " + vecPointAtSlicedPlanePointAtSpline.distanceTo(vecPointAtSlicedPlanePointAtSpline2).ToString());
                            // If the nearest spline points of this and the previous click are more
                            // than 30 apart, the hit is replaced by the previous spline point
                            // moved 5 units toward the current hit, which limits how far one move
                            // can travel along the curve.
                            if (vecPointAtSlicedPlanePointAtSpline.distanceTo(vecPointAtSlicedPlanePointAtSpline2) > 30)
                            {
                               Vec3 temp = vecPointAtSlicedPlane - vecPointAtSlicedPlanePointAtSpline2;
                               vecPointAtSlicedPlane = vecPointAtSlicedPlane - temp;
                               vecPointAtSlicedPlane = vecPointAtSlicedPlane + (temp.GetNormalized()*5.0);
                               
                            }
                        }
                        // The adjusted point is kept for the next move and is not cleared when the
                        // drag ends.
                        previousclickpoint = vecPointAtSlicedPlane;
                            
                        Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(vecPointAtSlicedPlane, ref indexOneRegA, ref indexTwoRegB);
                        // Converts the pair of neighbouring render indices into the target's curve
                        // parameter between 0 and 1.
                        _otherViewToManipulate.CutTexturePosition = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetPointParameterBetween0And1(indexOneRegA, indexTwoRegB);
                        break;

                    case ImplantPlanningViewType.Panorama:

                        if (!Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                            break;

                        // move the cut plane up or down (clamped) to the respective best position for the panoramic view to get the desired layer
                        Vec3 vecLocalPoint = _otherViewToManipulate.DicomObject.BoundingBoxO.MatrixToStandardBox * _otherViewToManipulate.GetSecondaryCoordinate(vecPointAtSlicedPlane);
                        // The hit point's height in the target volume's standard box is clamped to
                        // just inside -1 to 1 and scaled by half the panorama thickness along the
                        // normal. For example, 0.5 with thickness 10 gives 2.5.
                        _otherViewToManipulate.SecondaryCenter = _otherViewToManipulate.SecondaryNormal * (double)Jaw.ImplantPlanningData.PanoramaThickness * 0.5 * ImplantPlanningHelper.ClampValue(vecLocalPoint.y, -0.99999, 0.99999);

                        _otherViewToManipulate.UpdateView(true);
                        break;

                    case ImplantPlanningViewType.Top:
                    case ImplantPlanningViewType.Side:
                    case ImplantPlanningViewType.Front:
                    case ImplantPlanningViewType.Custom:
                        // Passes the signed distance from the target's center to the hit point
                        // along the target's normal. For example, a center at 12 and a hit at 15
                        // along the normal give +3.
                        _otherViewToManipulate.MoveCutRectangleOfAlignedView(-(_otherViewToManipulate.SecondaryCenter.Dot(_otherViewToManipulate.SecondaryNormal) - vecPointAtSlicedPlane.Dot(_otherViewToManipulate.SecondaryNormal)));

                        if (_otherViewToManipulate.ImplantPlanningViewType == ImplantPlanningViewType.Custom)
                            _otherViewToManipulate.PositionCustomViewHelperObjects();

                        // used to update the top ruler which slices the spline
                        if (_otherViewToManipulate.ImplantPlanningViewType == ImplantPlanningViewType.Top && ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                            ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.MoveCutPlaneAndSplineCurveFromExternal(_otherViewToManipulate, false);


                        break;

                    default:
                        // Other view types throw only under a debugger and are otherwise left
                        // unchanged.
                        if (Debugger.IsAttached)
                            throw new NotImplementedException("This is not implemented yet, eventually not needed.");
                        break;

                }
            }
            else if (e.Button == MouseButtons.Middle && !_middleMouseDownPosition.isNaN)
            {
                // A middle move with no scroll drag active cancels the pending focus click and
                // shows the stop-sign hint.
                _middleMouseDownPosition = Vec3.NaN;
                UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.StopSign);
            }
        }
    }
}
