/*
 * Handles mouse input on the secondary scene of an implant planning viewer and keeps the
 * orientation preview and the density threshold in step with the main scan. Mouse down records
 * drag state: a grabbed view intersection marker in _otherViewToManipulate, a middle-click world
 * point in _middleMouseDownPosition, and the cursor positions plus a non-empty
 * _lastScrollingMousePosition for right and middle drags. Mouse move reads that state to move this
 * view's cut rectangle on right drags, to shift its focus on middle drags, or to move another
 * view's cut plane or rotation while a marker is held with the left button. Mouse up and mouse
 * leave end the drag, restore the cursor and hidden widgets, and reset the marker state. A drag
 * exists only while _lastScrollingMousePosition is not Point.Empty, so mouse down has to run
 * before mouse move can scroll anything.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Media;
using GalaSoft.MvvmLight.Command;
using DentalData;
using DentalBaseDotNet;
using DentalData.ImplantPlanning;
using System.Windows.Forms;

using System.Windows.Controls.Primitives;
using DentalConfig;
using System.Windows.Media.Media3D;

using DentalGUIHelper;
using static DentalBaseDotNet.VoxelationObject;
using Color = System.Windows.Media.Color;
using Vec3 = DentalBaseDotNet.Vec3;

namespace DentalHelperLib
{
    /// <summary>
    /// represents a single viewer for the implant planning
    /// </summary>
    public partial class ImplantPlanningView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The Panoramic Preview DICOMscan has a transformation that is only done in that panoramiccutplane rendering object
        /// this function brings back the transformation of the Panoramic Preview DICOMscan to the Panoramic Preview DICOMscan
        /// </summary>
        private void UpdateSecondaryViewOrientationPreview()
        {
            // Returns early in MIP labial mode, in panoramic views, and when the preview object is
            // missing or disposed, so the code below only works on a preview that can still be
            // drawn.
            if ((this.DicomVisualizationMode == VisualizationMode.MipLabial) || this.IsPanoramic || this.OrientationPreviewDicomObject == null || this.OrientationPreviewDicomObject.IsDisposedViewerObject) { return; }

            // When the preview is active its matrix is rebuilt; when it is inactive the preview is
            // hidden and its matrix is left alone.
            if (this.ActivateOrientationPreview)
            {
                // A NaN or infinite jaw axis, normal or center would carry into the world matrix,
                // so the update is skipped and the preview keeps its last matrix.
                if (this.Jaw != null && this.Jaw.ImplantPlanningData != null && !this.Jaw.ImplantPlanningData.JawAxisLeft.isNaN_Or_Infinity && !this.SecondaryNormal.isNaN_Or_Infinity && !this.SecondaryCenter.isNaN_Or_Infinity)
                {
                    // The sign flips both offsets below, so a flipped view mirrors the position of
                    // the preview.
                    double isFlipped = this.IsFlipped ? -1.0 : 1.0;
                    // This field scales how far the preview is inset from the edges of the cut
                    // texture.
                    double reductionFactor = _initialCutTextureOpacitySecondary;
                    // Moves from the secondary center to a corner of the cut texture, inset by
                    // extent times factor. For example, with height 100, width 80, extent 10 and
                    // factor 0.5, the position is 45 units against the up direction and 35 units
                    // along the right direction. When the view is flipped, both shifts change
                    // sign.
                    Vec3 positionOfObject = this.SecondaryCenter - this.SecondaryDirectionUp * (this.CutTextureHeight * 0.5 - this.OrientationPreviewMaximumExtent * reductionFactor) * isFlipped + this.SecondaryDirectionRight * (this.CutTextureWidth * 0.5 - this.OrientationPreviewMaximumExtent * reductionFactor) * isFlipped;

                    // Composes the main scan's world matrix with a translation that carries the
                    // scan center to positionOfObject and a scaling about that same point. The
                    // result is a scaled copy of the scan drawn at the corner.
                    this.OrientationPreviewDicomObject.MatrixToWorld = this.DicomObject.MatrixToWorld * Matrix4.Translation(positionOfObject - this.DicomObject.GetCenter()) * Matrix4.Scaling(this.OrientationPreviewDicomObjectScalingFactor, positionOfObject); ;
                }
            }
            else if (this.OrientationPreviewDicomObject != null)
            {
                // The else branch already knows the preview is not null because of the early
                // return, so this only hides it.
                this.OrientationPreviewDicomObject.Visible = false;
            }
        }

        /// <summary>
        /// Reacts to density reference changes so that the orientation preview's iso threshold
        /// follows the inner reference.
        /// </summary>
        private void DicomDataSettings_DensityReferenceChanged(object sender, DensityReferenceChangedEventArgs args)
        {
            // Changes to references other than the inner one are ignored, as are changes when
            // there is no secondary scene or no preview to update.
            if (this.SceneSecondary == null || args.ChangedReference != DensityReferenceType.InnerReference ||
                this.OrientationPreviewDicomObject == null) { return; }

            // The primary scan provides the fallback threshold used below, so without it the
            // handler does nothing.
            var dicomScan = this.PrimaryDicomObject;
            if (dicomScan == null)
            {
                return;
            }

            // The new value is nullable. It is stored in the field so that the preview's threshold
            // can be reapplied later.
            this._orientationPreviewDicomObjectThreshold = args.newValue;
            // A null new value falls back to the primary scan's own IsoInnerThreshold. For
            // example, a null value with a scan threshold of 400 gives the preview 400.
            this.OrientationPreviewDicomObject.IsoInnerThreshold = this._orientationPreviewDicomObjectThreshold ?? dicomScan.IsoInnerThreshold;
        }

        /// <summary>
        /// grabs a view intersection marker or remembers the position clicked with the middle mouse button
        /// </summary>
        private void SceneSecondary_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            // The event args may be null, as the parameter name says, and both scenes are needed
            // because the marker path refers to other views.
            if (argsMayBeNull == null || this.ScenePrimary == null || this.SceneSecondary == null) { return; }

            // Markers are grabbed only in non-panoramic views that show intersection markers, and
            // only with the left button. A middle click goes to the branch below, and other
            // buttons do nothing.
            if (this.IsPanoramic == false && this.ShowViewIntersectionMarkerSecondary && argsMayBeNull.Button == MouseButtons.Left)
            {
                //go through marker spheres -> see if new adjustable view exists and is unlocked -> adjust cut texture position according to the sphere position
                foreach (ImplantPlanningViewType viewType in ListUtils.GetEnumValues<ImplantPlanningViewType>())
                {
                    // The main viewer and this view's own type are skipped, because a view never
                    // intersects itself and the main viewer is not one of the adjustable views.
                    if (viewType == ImplantPlanningViewType.MainViewer ||
                        viewType == this.ImplantPlanningViewType)
                    { continue; }

                    // ViewIntersectionMarkers is indexed by the integer value of the view type.
                    // The click counts only if it hit either sphere of that marker.
                    if (argsMayBeNull.ViewerObject != this.ViewIntersectionMarkers[(int)viewType].Sphere1 &&
                        argsMayBeNull.ViewerObject != this.ViewIntersectionMarkers[(int)viewType].Sphere2)
                    { continue; }

                    // Only view types listed in ManipulationByViewIntersectionMarkerAllowed can be
                    // dragged. Any other hit throws only under a debugger and otherwise moves on
                    // to the next type.
                    if (ImplantPlanningViewTypeCollection.ManipulationByViewIntersectionMarkerAllowed.Contains(viewType))
                    {
                        // From here on, this field is the signal SceneSecondary_MouseMove checks
                        // on left drags to move the other view. SceneSecondary_MouseUp reads it as
                        // well.
                        this._otherViewToManipulate = this.ViewIntersectionMarkers[(int)viewType].IntersectedIPV;

                        if (this._otherViewToManipulate == null)
                        {
                            // A marker without a view throws under a debugger. Otherwise the grab
                            // is dropped and the field stays null, so later moves do nothing.
                            if (Debugger.IsAttached) { throw new Exception("ImplantPlanningView for this ViewIntersectionMarker does not exist."); }

                            return;
                        }

                        // Called at the start of a drag, the same as in SceneSecondary_MouseDown
                        // for right and middle drags.
                        this.SceneSecondary.MouseMoveHandlingDoNotForceObjectsUnderMouseUpdateUntilNextMouseUp();

                        if (this._otherViewToManipulate.IsPanoramic)
                        {
                            // A panoramic target view is switched into its temporary panorama mode
                            // while the marker is being dragged.
                            this._otherViewToManipulate.SwitchTemporaryPanorama(true);
                        }

                        // Marks the event as handled so it is not processed further once a marker
                        // has been grabbed.
                        argsMayBeNull.IgnoreFurtherEvents = true;

                        // Only the first matching marker is taken.
                        return;
                    }
                    else if (Debugger.IsAttached) { throw new Exception("Manipulation of ViewIntersectionMarker in this secondary view should be possible but it not allowed by the collection."); }

                }
            }
            else if (argsMayBeNull.Button == MouseButtons.Middle)
            {
                // Requires the middle button to be the only button held. With a chord such as
                // middle plus right, Control.MouseButtons is not equal to Middle and nothing is
                // stored.
                if (System.Windows.Forms.Control.MouseButtons != MouseButtons.Middle) { return; }

                // Remembers the world point under the middle click. SceneSecondary_MouseUp
                // refocuses all views to it unless a middle drag or a move clears it to NaN first.
                this._middleMouseDownPosition = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                argsMayBeNull.IgnoreFurtherEvents = true;
            }
        }

        /// <summary>
        /// updates the cursor indicator in the primary scene while moving over the cut texture or tooth parts
        /// </summary>
        private void SceneSecondary_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            // ObjectPartInfo is read for its ViewerObject and LocationGlobal, so a hover without
            // part info is ignored.
            if (this.ScenePrimary == null || this.SceneSecondary == null || argsMayBeNull == null || argsMayBeNull.ObjectPartInfo == null) { return; }

            // The indicator follows the cursor over the cut texture, and over tooth parts that are
            // not drawn in outlining mode.
            if (
                (this.CutTextureObject == argsMayBeNull.ViewerObject) ||
                ((argsMayBeNull.ObjectPartInfo.ViewerObject is ToothPart) && (!Draw3DObjectInOutliningMode(argsMayBeNull.ObjectPartInfo.ViewerObject as ToothPart)))
                )
            {
                // Mirrors the hovered world location into the primary scene as a cursor indicator.
                UpdateCursorIndicatorInScenePrimary(argsMayBeNull.ObjectPartInfo.LocationGlobal);

                // Only tooth parts consume the event. Hovering the cut texture leaves the event
                // open for further handling.
                if ((argsMayBeNull.ObjectPartInfo.ViewerObject is ToothPart) && (!Draw3DObjectInOutliningMode(argsMayBeNull.ObjectPartInfo.ViewerObject as ToothPart)))
                {
                    argsMayBeNull.IgnoreFurtherEvents = true;
                }
            }
        }
        private void SceneSecondary_MouseEnter(object sender, EventArgs e)
        {
            // Without a scene there is nothing to focus.
            if (this.SceneSecondary == null) { return; }

            // Takes focus on enter so that keyboard input goes to the secondary scene while the
            // mouse is over it.
            this.SceneSecondary.Focus();

            // Entering a panoramic view turns on the panoramic intersection markers in every open
            // view. SceneSecondary_MouseLeave turns them off again.
            if (this.IsPanoramic)
            {
                // Make lines from "active" panoramic views visible in all other panoramic views
                foreach (var iplanView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    iplanView.ShowViewIntersectionMarkerPanoramaSecondary = true;
                }
            }
        }
        private void SceneSecondary_MouseLeave(object sender, EventArgs e)
        {
            // Leaving the scene ends any drag in progress, even if a mouse button is still held.
            if (this.ScenePrimary == null || this.SceneSecondary == null) { return; }

            // Point.Empty means no drag, so later moves no longer scroll.
            this._lastScrollingMousePosition = System.Drawing.Point.Empty;

            // Releases the lock created in SceneSecondary_MouseDown. Unlike mouse up, leaving does
            // not move the cursor back to its saved position.
            if (this._MouseCursorHideLock != null)
            {
                this._MouseCursorHideLock.Dispose();
                this._MouseCursorHideLock = null;
            }

            ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(2);
            // Clears any manipulation hint that a drag left on screen.
            this.UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.None);

            if (this.IsPanoramic)
            {
                // Ends this view's temporary panorama mode and hides the panoramic markers that
                // were shown on enter.
                this.SwitchTemporaryPanorama(false);

                foreach (ImplantPlanningView iplanView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    iplanView.ShowViewIntersectionMarkerPanoramaSecondary = false;
                }
            }

            // Clears marker manipulation here as well as on mouse up, because a drag that leaves
            // the scene may never produce a mouse up here.
            this.ResetViewIntersectionMarkerManipulation();

            // Gives focus back to the primary scene only if this scene still has it.
            if (this.SceneSecondary.Focused)
            {
                this.ScenePrimary.Focus();
            }
        }

        private void SceneSecondary_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (this.ScenePrimary == null || this.SceneSecondary == null) { return; }

            // When another button is released while the right button is still held, the context
            // menu is suppressed for the next mouse up, which is the release of the right button.
            if (e.Button != MouseButtons.Right && this.DisableContextMenuInSecondaryView && (System.Windows.Forms.Control.MouseButtons & MouseButtons.Right) == MouseButtons.Right)
            {
                //since we have so many interactions with right clicks by moving the "scroll rectangle"
                //we want to disable the context menu in the secondary views when the right mouse button is used for it
                this.SceneSecondary.SetContextMenuDisabledForNextMouseUpEvent();
            }

            // Releasing right or middle ends a scroll drag, and releasing middle may also apply a
            // pending middle-click refocus.
            if (e.Button == MouseButtons.Right ||
                e.Button == MouseButtons.Middle)
            {
                // check if MouseDown was applied in a 3d-View (see function SceneSecondary_OnMouseDownObject)
                if (!this._middleMouseDownPosition.isNaN)
                {
                    // set all views to new Focuspoint - refreshing crosssectionviews
                    foreach (ImplantPlanningView curr in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        // Every open view, including this one, is refocused to the stored point
                        // after it is converted into primary coordinates by this view.
                        curr.SetFocusToPosition(this.GetPrimaryCoordinate(this._middleMouseDownPosition));
                    }

                    // Reset to NaN so that the refocus runs once per click.
                    this._middleMouseDownPosition = Vec3.NaN;
                }

                // In views without side scrolling, SceneSecondary_MouseDown returned before
                // creating any drag state. So only the hint is cleared, and the return also skips
                // showing the widgets and resetting the markers.
                if ((e.Button == MouseButtons.Middle) &&
                    (ImplantPlanningViewTypeCollection.SideScrollingAllowed.Contains(this.ImplantPlanningViewType) == false))
                {
                    this.UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.None);

                    return;
                }

                // Ends the scroll drag so later moves are ignored.
                this._lastScrollingMousePosition = System.Drawing.Point.Empty;

                // The cursor is put back at the screen position saved on mouse down before the
                // lock is released, so it comes back where the drag began.
                if (this._MouseCursorHideLock != null)
                {
                    //let mouse cursor jump back to original position
                    System.Windows.Forms.Cursor.Position = this._cursorOriginalPosition;
                    this._MouseCursorHideLock.Dispose();
                    this._MouseCursorHideLock = null;
                }

                //disable temporary switch of cut rectangle inside of panorama view
                if (e.Button == MouseButtons.Right)
                {
                    // Only the right button starts temporary panorama mode on mouse down, so only
                    // the right button ends it here.
                    this.SwitchTemporaryPanorama(false);
                }

                this.UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.None);
            }
            else if (e.Button == MouseButtons.Left)
            {
                //if the other second views are ImplantCrossSectionView we need to reactivate its transformation
                crossectionalangledifference = Double.NaN;
                // After a left release with widgets present, and with an implant part that is not
                // an AnchorPin, each open cross-section view recomputes its rotation angle from
                // the current implant axes. This keeps the stored angles in step with any change
                // made during the drag.
                if (this.WidgetObjects != null && this.WidgetObjects.Count > 0 && !(this._implantToothPart is AnchorPin))
                    foreach (ImplantPlanningView iplanview in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if (iplanview.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection)
                        {
                            // The first cross-section view measures its angle from the mesial
                            // axis, relative to its own normal and up direction.
                            iplanview._cutTextureRotationAngle = this.ImplantAxisMesial.CalculateInnerAngleRightHandedUnsigned(iplanview.SecondaryNormal, iplanview.SecondaryDirectionUp);
                        }
                        else if (iplanview.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                        {
                            // The second cross-section view measures from occlusal × mesial, the
                            // same axis as used for itself below.
                            iplanview._cutTextureRotationAngle = (this.ImplantAxisOcclusal.Cross(this.ImplantAxisMesial)).CalculateInnerAngleRightHandedUnsigned(iplanview.SecondaryNormal, iplanview.SecondaryDirectionUp);
                        }
                    }

                // A freeform manipulation is finished on the left release and is then cleared, so
                // the next release does not repeat it.
                if (this.ImplantPlanningViewFreeFormType != ImplantPlanningViewFreeFormType.NoFreeforming)
                {
                    switch (this.ImplantPlanningViewFreeFormType)
                    {
                        // Rotation about the implant axis only needs this view's own angle
                        // refreshed, using the same axis choice as the loop above for each
                        // cross-section type.
                        case ImplantPlanningViewFreeFormType.RotationAroundImplantAxis:
                            if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection)
                            {
                                this._cutTextureRotationAngle = this.ImplantAxisMesial.CalculateInnerAngleRightHandedUnsigned(this.SecondaryNormal, this.SecondaryDirectionUp);
                            }
                            else if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                            {
                                this._cutTextureRotationAngle = (this.ImplantAxisOcclusal.Cross(this.ImplantAxisMesial)).GetNormalized().CalculateInnerAngleRightHandedUnsigned(this.SecondaryNormal, this.SecondaryDirectionUp);
                            }
                            break;
                        default:
                            // Any other freeform kind refocuses the implant instead.
                            this.UpdateImplantFocus(true, true);
                            break;
                    }

                    this.ImplantPlanningViewFreeFormType = ImplantPlanningViewFreeFormType.NoFreeforming;
                }
                else if (System.Windows.Forms.Control.ModifierKeys == Keys.Control &&
                    ImplantPlanningViewTypeCollection.AutoScrollCapable.Contains(this.ImplantPlanningViewType))
                {
                    //auto-scroll/deploy on given nerve if it is active
                    ImplantPlanningNerveObject nerveObj = null;

                    // The left nerve takes priority when both nerves are activated.
                    if (ImplantPlanningHelper.LeftNerve != null && ImplantPlanningHelper.LeftNerve.IsActivated)
                    { nerveObj = ImplantPlanningHelper.LeftNerve; }
                    else if (ImplantPlanningHelper.RightNerve != null && ImplantPlanningHelper.RightNerve.IsActivated)
                    { nerveObj = ImplantPlanningHelper.RightNerve; }

                    // Scrolling along the nerve needs at least one control point on its spline.
                    if (nerveObj != null && nerveObj.NerveSplineCurve.ControlPointCount > 0)
                    {
                        // Takes one scroll step along the chosen nerve, with the nerve's side
                        // passed as the first argument.
                        this.DoScrollStep(nerveObj.IsLeftNerve, true, true);
                    }
                }

                if (this._otherViewToManipulate != null)
                {
                    // When a marker for the Top view is released, the spline controller moves the
                    // cut plane and the spline using its automatic detection setting. During the
                    // drag, the same call passes false for that argument.
                    if (this._otherViewToManipulate.ImplantPlanningViewType == ImplantPlanningViewType.Top)
                    {
                        if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                        {
                            ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.MoveCutPlaneAndSplineCurveFromExternal(
                            this._otherViewToManipulate, ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.AutomaticPanoramicCurveDetection);
                        }
                    }
                }
            }

            // Shows the widgets again after any release, since right and middle drags hide them on
            // mouse down.
            foreach (ViewerObject widget in this.WidgetObjects)
            {
                widget.Visible = true;
            }

            // Ends any marker grab, so _otherViewToManipulate no longer drives left-button moves.
            this.ResetViewIntersectionMarkerManipulation();
        }

        private void SceneSecondary_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (this.ScenePrimary == null || this.SceneSecondary == null) { return; }

            if (e.Button == MouseButtons.Right ||
                e.Button == MouseButtons.Middle)
            {
                // Starts a drag only when the pressed button is the only one held, which keeps
                // chords from starting a second drag.
                if (System.Windows.Forms.Control.MouseButtons != e.Button) { return; }

                // A middle drag is started only in view types that allow side scrolling. Otherwise
                // no drag state is created.
                if ((e.Button == MouseButtons.Middle) &&
                    (ImplantPlanningViewTypeCollection.SideScrollingAllowed.Contains(this.ImplantPlanningViewType) == false))
                {
                    return;
                }

                // The screen position is saved so that mouse up can put the cursor back, and the
                // local position is the starting point for the move deltas.
                this._cursorOriginalPosition = System.Windows.Forms.Cursor.Position;
                this._cursorOriginalLocalPosition = e.Location;

                // A non-empty value marks the drag as active for SceneSecondary_MouseMove.
                this._lastScrollingMousePosition = e.Location;

                this.SceneSecondary.MouseMoveHandlingDoNotForceObjectsUnderMouseUpdateUntilNextMouseUp();

                // The lock is created only if none exists, so repeated presses do not stack locks.
                // Mouse up or mouse leave disposes it.
                if (this._MouseCursorHideLock == null)
                {
                    this._MouseCursorHideLock = new DentalGUIHelper.MouseCursorHideLock();
                }

                //enable temporary switch of cut plane in panorama view
                if (e.Button == MouseButtons.Right)
                {
                    // With the option set, the context menu that would open on the right release
                    // is suppressed, because the right button is used for scrolling.
                    if (this.DisableContextMenuInSecondaryView)
                    {
                        this.SceneSecondary.SetContextMenuDisabledForNextMouseUpEvent();
                    }

                    // A right drag switches on temporary panorama mode, and the right release
                    // switches it off.
                    this.SwitchTemporaryPanorama(true);
                }

                // A middle drag shows the ManipulatingDougty hint, and a right drag shows the
                // ManipulatingRectangle hint.
                this.UpdateManipulationHintsAndOrientationPreview(e.Button == MouseButtons.Middle ? ManipulationHintType.ManipulatingDougty : ManipulationHintType.ManipulatingRectangle);

                // Widgets are hidden during the drag and shown again on mouse up.
                foreach (ViewerObject widget in this.WidgetObjects)
                {
                    widget.Visible = false;
                }

                // Each new drag starts a fresh back-scroll history before the scroll step data is
                // updated.
                this.BackScrollSteps.Clear();
                this.UpdateScrollStepData();
            }
        }

        private void SceneSecondary_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (this.ScenePrimary == null || this.SceneSecondary == null) { return; }

            if (this.DisableContextMenuInSecondaryView == false)
            {
                this.SceneSecondary.SetContextMenuDisabledForNextMouseUpEvent();
            }

            // A non-empty last position means a right or middle drag started in
            // SceneSecondary_MouseDown is in progress.
            if (this._lastScrollingMousePosition != System.Drawing.Point.Empty)
            {
                // During a drag, moves with any other button state are ignored.
                if (e.Button != MouseButtons.Right &&
                    e.Button != MouseButtons.Middle)
                { return; }

                // The manipulation direction decides which mouse axis moves the cut rectangle and
                // in which sense. For example, with UpDown, moving from Y 200 to Y 190 passes +10,
                // while DownUp passes -10 for the same motion.
                if (e.Button == MouseButtons.Right)
                {
                    // scroll cut texture forward / backward
                    switch (this.ManipulationDirection)
                    {
                        case ImplantPlanningViewManipulationDirection.UpDown:
                            this.MoveCutRectangle(this._lastScrollingMousePosition.Y - e.Location.Y);
                            break;

                        case ImplantPlanningViewManipulationDirection.DownUp:
                            this.MoveCutRectangle(e.Location.Y - this._lastScrollingMousePosition.Y);
                            break;

                        case ImplantPlanningViewManipulationDirection.LeftRight:
                            this.MoveCutRectangle(this._lastScrollingMousePosition.X - e.Location.X);
                            break;

                        case ImplantPlanningViewManipulationDirection.RightLeft:
                            this.MoveCutRectangle(e.Location.X - this._lastScrollingMousePosition.X);
                            break;

                        // An unknown direction throws under a debugger and otherwise ends the move
                        // without updating hints or the last position.
                        default:
                            if (Debugger.IsAttached) { throw new Exception("Unsupported manipulation direction while manipulating ImplantPlanningView (" + this.ManipulationDirection.ToString() + ")."); }

                            return;
                    }
                }
                else if (e.Button == MouseButtons.Middle)
                {
                    // scroll vertical / horizontal (cross motion)
                    if (ImplantPlanningViewTypeCollection.SideScrollingAllowed.Contains(this.ImplantPlanningViewType))
                    {
                        // Dragging cancels the pending middle-click refocus, so the release does
                        // not jump all views to the click point.
                        this._middleMouseDownPosition = Vec3.NaN;

                        // Each pixel moves the focus by 0.3 percent of the texture size, against
                        // the mouse direction. For example, a 10 pixel move to the right on a
                        // texture 100 wide gives offsetX = 10*100*-0.003 = -3, which becomes +3
                        // when the view is flipped.
                        Double offsetX = (e.Location.X - this._lastScrollingMousePosition.X) * this.CutTextureWidth * -0.003 * (this.IsFlipped ? -1 : 1);
                        Double offsetY = (e.Location.Y - this._lastScrollingMousePosition.Y) * this.CutTextureHeight * -0.003 * (this.IsFlipped ? -1 : 1);

                        // Screen Y grows downward, so the Y offset is subtracted along the up
                        // direction.
                        Vec3 newFocusPoint = this.SecondaryCenter + this.SecondaryDirectionRight * offsetX - this.SecondaryDirectionUp * offsetY;
                        Vec3 oldFocusPoint = this.SecondaryCenter;
                        // Each view type applies the new focus in its own way.
                        switch (this.ImplantPlanningViewType)
                        {
                            // Without a jaw ridge spline, a spline cut view cannot be
                            // side-scrolled.
                            case ImplantPlanningViewType.SplineCut:
                                // check if curve exists
                                if (this.Jaw == null || this.Jaw.ImplantPlanningData == null || (this.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable == false)) { return; }

                                // compute closest point on spline curve
                                Vec3 cutPosParameter = Vec3.NaN;

                                // Finds the point on the ridge spline for the current cut position
                                // and also returns its parameter through the out value.
                                Vec3 absoluteClosestControlPointOnCurve = this.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RenderPointByParameterBetween0And1(this.CutTexturePosition, true, out cutPosParameter);
                                Vec3 distanceVectorToJawRidge = cutPosParameter.Cross(this.Jaw.ImplantPlanningData.JawAxisTop);
                                Vec3 normalizedDistanceVectorToJawRidge = distanceVectorToJawRidge.GetNormalized();


                                // we store this paramters, because they could be resetted by intersectplane automatically, because they are computed around a sphere or rounded plane 
                                this.SecondaryCenterDistanceToJawRidge = newFocusPoint.Dot(normalizedDistanceVectorToJawRidge) - absoluteClosestControlPointOnCurve.Dot(normalizedDistanceVectorToJawRidge);
                                // The height is the signed distance of the new focus above the
                                // ridge point, measured along the jaw's top axis.
                                this.SecondaryCenterHeightDistance = newFocusPoint.Dot(this.Jaw.ImplantPlanningData.JawAxisTop) - absoluteClosestControlPointOnCurve.Dot(this.Jaw.ImplantPlanningData.JawAxisTop);

                                // do not set secondary center here, because it will be set by IntersectPlane automatically

                                this.RecalculateCutRectangle();
                                // Redraws the view with the cut rectangle recomputed from the
                                // stored distances.
                                this.UpdateView(true);
                                break;


                            case ImplantPlanningViewType.SplineTangent:
                                // For tangent views, SetFocusToPosition handles the new point.
                                this.SetFocusToPosition(newFocusPoint);
                                break;


                            // The focus is clamped to the panorama's extent along x and z. For
                            // example, with length 60, x is kept within -30 to 30, while y is left
                            // free.
                            case ImplantPlanningViewType.Panorama:
                                // lock movement to panoramic region as set by the panoramicwidth and panoramic height
                                newFocusPoint.x = ImplantPlanningHelper.ClampValue(newFocusPoint.x, -this.PanoramaLength * 0.5, this.PanoramaLength * 0.5);
                                newFocusPoint.z = ImplantPlanningHelper.ClampValue(newFocusPoint.z, -this.PanoramaHeight * 0.5, this.PanoramaHeight * 0.5);

                                this.SecondaryCenter = newFocusPoint;
                                this.UpdateView(true);
                                break;

                            // A custom view also moves its helper objects to the new center.
                            case ImplantPlanningViewType.Custom:
                                this.SecondaryCenter = newFocusPoint;
                                this.UpdateView(true);
                                this.PositionCustomViewHelperObjects();

                                break;

                            // For cross-section views, the offset from the implant center to the
                            // view center is stored in centeroffset after the center moves.
                            case ImplantPlanningViewType.ImplantCrossSection:
                            case ImplantPlanningViewType.ImplantCrossSection2:
                                this.SecondaryCenter = newFocusPoint;
                                this.centeroffset = this.ImplantToothPart.GetCenter() - this.SecondaryCenter;
                                this.UpdateView(true);
                                this.PositionCustomViewHelperObjects();
                                break;
                            default:
                                this.SecondaryCenter = newFocusPoint;
                                this.UpdateView(true);
                                break;
                        }

                        // Listeners get the focus point from before the move.
                        this.OnSideScrollingDone?.Invoke(this, oldFocusPoint);
                    }
                }

                // The hint is updated on every drag move, not only when the drag starts.
                this.UpdateManipulationHintsAndOrientationPreview(e.Button == MouseButtons.Middle ? ManipulationHintType.ManipulatingDougty : ManipulationHintType.ManipulatingRectangle);

                //since we have a mouse move event we override the original location
                if (this.ImplantPlanningViewType == ImplantPlanningViewType.Custom &&
                    (Math.Abs(e.Location.Y - this._cursorOriginalPosition.Y) > 1 ||
                     Math.Abs(e.Location.X - this._cursorOriginalPosition.X) > 1))
                {
                    // In custom views, once the move passes more than 1 pixel, the cursor is
                    // warped back to the saved screen position. The last position is then not
                    // updated, so each delta is measured from the same point.
                    System.Windows.Forms.Cursor.Position = this._cursorOriginalPosition;
                }
                else
                {
                    // Other views measure each delta from the previous move.
                    this._lastScrollingMousePosition = e.Location;
                }

                // A movement value stored elsewhere in the class is passed on once to
                // OnCutRectangleOfAlignedViewMoved and then cleared, so each stored movement is
                // reported once.
                if (this._movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith != null)
                {
                    this.OnCutRectangleOfAlignedViewMoved?.Invoke(this, this._movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith.Value);
                    this._movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith = null;
                }
            }
            else
            {
                // check if cut texture shall be relocated
                if (e.Button == MouseButtons.Left && this._otherViewToManipulate != null)
                {
                    // get intersection of other plane and ray
                    Vec3 intersectionPosition = Vec3.NaN;
                    // Casts the mouse ray onto this view's own plane. The hit stays NaN when the
                    // ray does not meet the plane.
                    this.SceneSecondary.MouseRay.Intersect(new CPlane(this.SecondaryNormal, this.SecondaryCenter), ref intersectionPosition);

                    // ignore, if there is no intersection
                    if (intersectionPosition.isNaN_Or_Infinity) { return; }

                    // The grabbed marker's target view type decides what the hit point changes.
                    switch (this._otherViewToManipulate.ImplantPlanningViewType)
                    {
                        case ImplantPlanningViewType.ImplantCrossSection:
                        case ImplantPlanningViewType.ImplantCrossSection2:
                            // A cross-section view without an implant part has no center to rotate
                            // around.
                            if (this._otherViewToManipulate.ImplantToothPart == null) { break; }

                            // Compute offset for rotated ImplantToothPart
                            var intersectionPositionOffset = intersectionPosition - this._otherViewToManipulate.ImplantToothPart.GetCenter();
                            // The reference direction is up for an AnchorPin and right otherwise.
                            var cutTextureRotationVector = (this._otherViewToManipulate.ImplantToothPart is AnchorPin) ? this._otherViewToManipulate.SecondaryDirectionUp : this._otherViewToManipulate.SecondaryDirectionRight;
                            // If the hit point is more than _rectangleSteps degrees from the
                            // reference, it is mirrored through the implant center. For example,
                            // with the center at the origin, (0,5,0) becomes (0,-5,0).
                            if (cutTextureRotationVector.CalculateInnerAngleInDegree(intersectionPositionOffset) > _rectangleSteps)
                            {
                                intersectionPosition -= (intersectionPositionOffset * 2);
                            }

                            // While sync is on, the angle difference between the manipulated view
                            // and its partner cross-section view is captured once per left drag,
                            // because mouse up resets it to NaN.
                            foreach (ImplantPlanningView curr in ImplantPlanningHelper.OpenedImplantPlanningViews)
                            {
                                var viewType = (this._otherViewToManipulate.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection) ? ImplantPlanningViewType.ImplantCrossSection2 : ImplantPlanningViewType.ImplantCrossSection;

                                if ((curr.ImplantPlanningViewType == viewType) &&
                                    (Double.IsNaN(this.crossectionalangledifference)) && (ImplantPlanningView.SyncImpantCrossViews))
                                {
                                    this.crossectionalangledifference = this._otherViewToManipulate.CutTextureRotationAngle - curr.CutTextureRotationAngle;
                                }
                            }

                            // The rotation that makes the manipulated view pass through the hit
                            // point is applied directly.
                            Double theta = this._otherViewToManipulate.GetCutTextureRotationAngleForImplantCrossSectionViewIntersectingPoint(intersectionPosition, false);

                            this._otherViewToManipulate.CutTextureRotationAngle = theta;

                            // The partner view follows while keeping the captured difference. For
                            // example, with angles of 40 and 130 at the start, the difference is
                            // -90, so a new theta of 50 puts the partner at 140.
                            if (ImplantPlanningView.SyncImpantCrossViews)
                            {
                                foreach (ImplantPlanningView curr in ImplantPlanningHelper.OpenedImplantPlanningViews)
                                {
                                    var viewType = this._otherViewToManipulate.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection ? ImplantPlanningViewType.ImplantCrossSection2 : ImplantPlanningViewType.ImplantCrossSection;

                                    if (curr.ImplantPlanningViewType == viewType)
                                    {
                                        curr.CutTextureRotationAngle = theta - this.crossectionalangledifference;
                                    }
                                }
                            }

                            break;
                        case ImplantPlanningViewType.ImplantAxial:
                            // An axial view needs an implant part to anchor its plane.
                            if (this._otherViewToManipulate.ImplantToothPart == null) { break; }


                            // Keeps the plane through the implant center line and moves it along
                            // the normal to the depth of the hit. The new center is the implant
                            // center plus n times (p - c)·n, so a hit 4 units deeper along n
                            // places the plane 4 units from the implant center.
                            this._otherViewToManipulate.SecondaryCenter = this._otherViewToManipulate.ImplantToothPart.GetCenter() + this._otherViewToManipulate.SecondaryNormal * (intersectionPosition.Dot(this._otherViewToManipulate.SecondaryNormal) - this._otherViewToManipulate.ImplantToothPart.GetCenter().Dot(this._otherViewToManipulate.SecondaryNormal));
                            this._otherViewToManipulate.UpdateView(true);
                            break;
                        case ImplantPlanningViewType.SplineCut:
                            // no implant yet and no splinecurve -> return
                            if (this.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable == false) { return; }
                            // These -1 indexes are filled through the ref parameters of
                            // GetNearestRenderPoint.
                            int nearestOuterPointIndex = -1;
                            int nearestInnerPointIndex = -1;
                            int previousOuterPointIndex = -1;
                            int previousInnerPointIndex = -1;

                            // Finds the spline render point nearest to the new hit and fills the
                            // outer and inner indexes.
                            var newCurrentpoint = this.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(intersectionPosition, ref nearestOuterPointIndex, ref nearestInnerPointIndex);
                            // Jump limiting applies only after a previous click point has been
                            // recorded.
                            if (!this.previousclickpoint.isNaN)
                            {
                                var nearestRenderPoint = this.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(this.previousclickpoint, ref previousOuterPointIndex, ref previousInnerPointIndex);

                                // Records the jump distance as a session event.
                                ErrorReporting.AddSessionEvent("splinepoint distance : " + newCurrentpoint.distanceTo(nearestRenderPoint));

                                // A jump of more than 30 units from the previous nearest render
                                // point is cut short. The hit is replaced by a point 5 units from
                                // that render point in the direction of the hit, because
                                // subtracting the offset lands exactly on the render point.
                                if (newCurrentpoint.distanceTo(nearestRenderPoint) > 30)
                                {
                                    // limit the jump to a small step from the previous position towards the new one
                                    var offsetFromPreviousPoint = intersectionPosition - nearestRenderPoint;

                                    intersectionPosition -= offsetFromPreviousPoint;
                                    intersectionPosition += offsetFromPreviousPoint.GetNormalized() * 5;
                                }
                            }
                            // The clamped position becomes the reference that the next move
                            // measures its jump from.
                            this.previousclickpoint = intersectionPosition;
                            // use position on spline surface as new cut position
                            this.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(intersectionPosition, ref nearestOuterPointIndex, ref nearestInnerPointIndex);

                            // The indexes from the nearest render point are turned into a curve
                            // parameter between 0 and 1, which becomes the other view's cut
                            // position.
                            this._otherViewToManipulate.CutTexturePosition =
                                this.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetPointParameterBetween0And1(nearestOuterPointIndex, nearestInnerPointIndex);

                            break;
                        case ImplantPlanningViewType.Panorama:

                            // no implant yet and no splinecurve -> return
                            if (this.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable == false) { return; }

                            // The hit is converted into the other view's coordinates and then into
                            // the scan's standard box, where the y component gives the position
                            // across the panorama.
                            Vec3 intersectionPositionLocal = this._otherViewToManipulate.DicomObject.BoundingBoxO.MatrixToStandardBox * this._otherViewToManipulate.GetSecondaryCoordinate(intersectionPosition);
                            // The center moves along the normal by half the panorama thickness
                            // times the clamped y. For example, with thickness 20, y of 0.5 gives
                            // 5 units, and y of 1.2 is clamped to 0.99999 and gives about 10.
                            this._otherViewToManipulate.SecondaryCenter = this._otherViewToManipulate.SecondaryNormal * this.Jaw.ImplantPlanningData.PanoramaThickness * 0.5 * ImplantPlanningHelper.ClampValue(intersectionPositionLocal.y, -0.99999, 0.99999);
                            this._otherViewToManipulate.UpdateView(true);
                            break;

                        case ImplantPlanningViewType.Top:
                        case ImplantPlanningViewType.Side:
                        case ImplantPlanningViewType.Front:
                        case ImplantPlanningViewType.Custom:
                            // The plane moves by the signed distance along its normal from its
                            // current center to the hit. For example, with a center at depth 3 and
                            // a hit at depth 7, it moves by +4.
                            this._otherViewToManipulate.MoveCutRectangleOfAlignedView(-(this._otherViewToManipulate.SecondaryCenter.Dot(this._otherViewToManipulate.SecondaryNormal) - intersectionPosition.Dot(this._otherViewToManipulate.SecondaryNormal)));

                            // A custom view also repositions its helper objects after the move.
                            if (this._otherViewToManipulate.ImplantPlanningViewType == ImplantPlanningViewType.Custom)
                            {
                                this._otherViewToManipulate.PositionCustomViewHelperObjects();
                            }

                            // While a Top view is dragged, the spline controller follows with
                            // automatic detection off. Mouse up repeats the call with its own
                            // setting.
                            if (this._otherViewToManipulate.ImplantPlanningViewType == ImplantPlanningViewType.Top && ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                            {
                                ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.MoveCutPlaneAndSplineCurveFromExternal(this._otherViewToManipulate, false);
                            }

                            break;


                        // Any other target type throws under a debugger and otherwise ignores the
                        // move.
                        default:
                            if (Debugger.IsAttached) { throw new NotImplementedException("This is not implemented yet, eventually not needed."); }
                            return;
                    }
                }
                else if (e.Button == MouseButtons.Middle && this._middleMouseDownPosition.isNaN == false)
                {
                    // A middle move with no drag started cancels the pending refocus and shows the
                    // StopSign hint instead.
                    this._middleMouseDownPosition = Vec3.NaN;
                    this.UpdateManipulationHintsAndOrientationPreview(ManipulationHintType.StopSign);
                }
            }
        }
    }
}
