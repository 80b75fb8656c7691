/*
 * Code for one implant planning view that links a primary 3D scene with its own secondary scene. A
 * mouse press on a rotation widget or the cut texture object sets up drag-and-drop freeforming in
 * the primary scene. Each resulting movement updates the shared SecondaryCenter,
 * SecondaryDirectionUp and SecondaryNormal vectors, which drive the secondary view. The file also
 * sets up the secondary viewer, copies view settings in and out, finishes setup on the first
 * render and tears everything down on dispose.
 */
using DentalBaseDotNet;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using DentalData;
using DentalConfig;
using System.Windows.Media.Media3D;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for ImplantPlanningView.xaml
    /// </summary>
    public partial class ImplantPlanningView : UserControl
    {
        #region automatic freeformSettings
        /// <summary>
        /// Sets up freeforming for the object under the mouse. Objects not taking part have their
        /// mouse collision disabled, so a drag only moves the intended object.
        /// </summary>
        private void Vobj2_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            // Nothing changes unless the left button is down and no freeforming is running in this
            // view, in another view or in the viewer itself.
            if (this.FreeformingOngoing ||
                   System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.Left ||
                   this.OtherFreeformingOngoing ||
                   argsMayBeNull.ViewerObject.Viewer.IsFreeformingGoingOnRightNow(false)
            ) return;

            // The flag is set before any scene state changes, so a second press during the drag is
            // refused by the guard above.
            this.FreeformingOngoing = true;

            // The current selection mode and freeform settings are stored and flagged, so the
            // state before the drag can be restored later.
            polygonSelectionModeBackup = ScenePrimary.PolygonSelectionMode;
            ScenePrimary.PolygonSelectionMode = PolygonSelectionMode.None;
            polygonSelectionModeBackupMade = true;
            freeformBackup = ScenePrimary.FreeformSettings;
            freeformSettingsBackupMade = true;

            // Each press gets a new settings object; the previous scene settings remain only in
            // freeformBackup.
            var freeformSettings = new FreeformSettings();
            freeformSettings.type = FreeformType.DragAndDropRotation;
            ScenePrimary.FreeformButtons = ViewerMouseButtons.Left;
            // Widgets 2 and 3 rotate about the up vector, 0 and 1 about the right vector, and 4 to
            // 7 about the normal.
            if (argsMayBeNull.ViewerObject == customRotationWidget[2] || argsMayBeNull.ViewerObject == customRotationWidget[3]) //DirectionUp
            {
                freeformSettings.Direction = SecondaryDirectionUp;
                freeformSettings.DirectionType = FreeformDirectionType.UseVector;
            }
            else if (argsMayBeNull.ViewerObject == customRotationWidget[0] || argsMayBeNull.ViewerObject == customRotationWidget[1]) // DirectionRight
            {
                freeformSettings.Direction = SecondaryDirectionRight;
                freeformSettings.DirectionType = FreeformDirectionType.UseVector;

            }
            else if (argsMayBeNull.ViewerObject == customRotationWidget[4] || argsMayBeNull.ViewerObject == customRotationWidget[6]) // Normal 'x'
            {
                freeformSettings.Direction = SecondaryNormal;
                freeformSettings.DirectionType = FreeformDirectionType.UseVector;
            }
            else if (argsMayBeNull.ViewerObject == customRotationWidget[7] || argsMayBeNull.ViewerObject == customRotationWidget[5]) // Normal '-x'
            {
                freeformSettings.Direction = SecondaryNormal;
                freeformSettings.DirectionType = FreeformDirectionType.UseVector;
            }
            else if (argsMayBeNull.ViewerObject == CutTextureObjectPrimary)
            {
                CutTextureObjectPrimary.FreeformingAllowed = true;
                freeformSettings.type = FreeformType.Rotate;
                freeformSettings.DirectionType = FreeformDirectionType.ViewerObjectRotation;
            }
            // The pressed object is always allowed to freeform, whichever branch matched.
            argsMayBeNull.ViewerObject.FreeformingAllowed = true;
            freeformSettings.CenterPoint = SecondaryCenter;
            // The rotation centre is the centre of gravity; CenterPoint holds SecondaryCenter as
            // it is at the moment of the press.
            freeformSettings.CenterPointType = FreeformCenterPointType.AlwaysInCenterOfGravity;
            freeformSettings.MoveRotateScaleAll = false;
            freeformSettings.UseFreeformMovementGroupIds = true;
            // With movement group ids on, only objects in the same group move together; the cut
            // texture object is placed in group 801 below.
            freeformSettings.DisableFreeformAutoBackup = true;

            CutTextureObjectPrimary.FreeformingAllowed = true;
            CutTextureObjectPrimary.FreeformMovementGroupId = 801;
            // Direction type is set to UseVector after the branches, so this is the value the
            // scene receives for every pressed object.
            freeformSettings.DirectionType = FreeformDirectionType.UseVector;

            ScenePrimary.FreeformButtons = ViewerMouseButtons.Left;
            ScenePrimary.FreeformSettings = freeformSettings;

            customRotationWidget
                     .ForEach(crw => crw.FreeformingAllowed = true);

            // Each object not yet recorded has its collider state saved and then disabled. The
            // ContainsKey check keeps the first saved state, so a later press cannot store an
            // already disabled state as the original.
            foreach (ViewerObject vObj in ScenePrimary.ViewerObjects)
            {
                if (!mousecollidersforViewerObjects.ContainsKey(vObj) &&
               vObj != argsMayBeNull.ViewerObject &&
               !customRotationWidget.Contains(vObj) &&
               this.CutTextureObjectPrimary != vObj)
                {
                    mousecollidersforViewerObjects.Add(vObj, vObj.IsMouseCollider);
                    vObj.IsMouseCollider = MouseColliderState.Disable;
                }
            }
        }
        #endregion automatic freeformSettings

        #region automatic rotated views on freeforming

        /// <summary>
        /// Rebuilds the view frame from the object that moved. Moving the cut texture object shifts
        /// the centre, widgets 0 and 1 set the up vector, and widgets 2 and 3 set the normal.
        /// </summary>
        private void ScenePrimary_OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (vobj == CutTextureObjectPrimary)
            {
                // The relative matrix is the step since the last event, so applying it keeps the
                // centre attached to the moving cut texture object.
                SecondaryCenter = relativeMatrix.Mult(SecondaryCenter);
            }
            if (vobj == customRotationWidget[0])
            {
                // The result points from the centre to widget 0. Example: centre (0,0,0), widget
                // at (0,0,5) gives up = (0,0,5). No normalisation is applied.
                SecondaryDirectionUp = -(SecondaryCenter - vobj.GetCenter());
            }
            else if (vobj == customRotationWidget[1])
            {
                // For widget 1 the vector points from the widget toward the centre, so both
                // widgets give the same up sense when they sit on opposite sides.
                SecondaryDirectionUp = (SecondaryCenter - vobj.GetCenter());
            }
            if (vobj == customRotationWidget[2])
            {
                // The normal is perpendicular to both the up vector and the widget offset.
                // Example: up (0,0,5) and offset (-3,0,0) give (0,-15,0).
                SecondaryNormal = SecondaryDirectionUp.Cross(SecondaryCenter - vobj.GetCenter());
            }
            else if (vobj == customRotationWidget[3])
            {
                SecondaryNormal = -SecondaryDirectionUp.Cross(SecondaryCenter - vobj.GetCenter());
            }

            // The view and the markers are refreshed after every movement event, so the secondary
            // image follows the drag continuously.
            UpdateView(true);
            UpdateCustomViewMarkers();
        }
        #endregion automatic rotated views on freeforming

        #region secondary view init

        /// <summary>
        /// Connects the secondary scene to a viewer, then sets its input options, cursor and
        /// colours and subscribes events. Viewer setup runs only once, for a WPF viewer whose scene
        /// is not yet initialized.
        /// </summary>
        private void InitializeSecondaryScene()
        {
            if (secondaryView.SceneContainer is WPFViewer)
            {
                if (!SceneSecondary.IsInitialized)
                {
                    // The viewer takes its window handle from the main application window through
                    // WindowInteropHelper.
                    var intPtr = new WindowInteropHelper(ImplantPlanningHelper.DentalCADWindow);
                    var viewer = secondaryView.SceneContainer as WPFViewer;
                    viewer.SetHandle(intPtr.Handle);
                    viewer.SetScene(SceneSecondary, false);
                    viewer.Initialize();

                    // The scene is removed from the WinForms control, because the WPF viewer now
                    // displays it and the control is hosted separately.
                    _secondaryViewControl.Controls.Remove(_secondaryViewControl.MyScene);
                    var viewerHost = new DentalConfig.UI.WinFormsViewerHost()
                    {
                        Child = _secondaryViewControl,
                        MinWidth = 30,
                        Background = new System.Windows.Media.SolidColorBrush()
                        {
                            Color = System.Windows.Media.Color.FromArgb(AssignedColor.A, AssignedColor.R, AssignedColor.G, AssignedColor.B)
                        }
                    };
                    _secondaryViewControl.BackColor = AssignedColor;

                    // A Z-index of -1 draws the host behind the other children of the grid.
                    Panel.SetZIndex(viewerHost, -1);
                    Grid.SetColumn(viewerHost, 1);

                    // The host is added only while the grid has exactly one child, so a repeated
                    // call does not add a second host.
                    if (wpfGrid.Children.Count == 1)
                        wpfGrid.Children.Add(viewerHost);

                    viewer.Background = new System.Windows.Media.SolidColorBrush()
                    {
                        Color = System.Windows.Media.Color.FromArgb(AssignedColor.A, AssignedColor.R, AssignedColor.G, AssignedColor.B)
                    };
                    // Wheel events from the WPF viewer are converted and sent to the WinForms
                    // wheel handler.
                    viewer.MouseWheel += Wpfviewer_MouseWheel;
                }
            }

            // Input options: wheel zoom, keyboard move and touchpad are turned off. 3D mouse,
            // touch screen and mouse view move are turned on only in implant planning debug mode.
            InitializeSecondaryView();
            SceneSecondary.MouseViewRotate = (ViewerMouseButtons)(-1);
            SceneSecondary.MouseWheelZoom = 0;
            SceneSecondary.KeyboardViewMove = 0;
            SceneSecondary.Input3DMouseEnabled = DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode ? 1 : 0;
            SceneSecondary.TouchPadEnabled = 0;
            SceneSecondary.MouseViewMove = DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode ? (ViewerMouseButtons)3 : 0;
            SceneSecondary.SetRotationCenterByMouseWheelClickDisabled = true;
            (SceneSecondary as System.Windows.Forms.Control).Cursor = new System.Windows.Forms.Cursor(this.GetType(), "Crosshair5.cur");
            (SceneSecondary as Viewer).CursorOnFocus = new System.Windows.Forms.Cursor(this.GetType(), "Crosshair5.cur");
            SceneSecondary.InputDeviceHotKeysEnabled = false;
            SceneSecondary.TouchScreenEnabled = DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode ? 1 : 0;

            ImplantPlanningViewBorder.BorderBrush = new SolidColorBrush(DentalData.Config.ColorParams.GetColorWPF("ImplantPlanningVisualizationGridColor"));

            // The secondary scene is focused first and the primary scene last, so the primary
            // scene keeps keyboard focus.
            SceneSecondary.Focus();
            SceneSecondary.EnforceDrawSoon();

            ScenePrimary.Focus();
            ScenePrimary.EnforceDrawSoon();

            // Event wiring comes after all scene configuration; Dispose undoes it through
            // RemoveGUIAndViewerEvents.
            InitializeGUIAndViewerEvents();
        }

        /// <summary>
        /// Turns a WPF wheel event into a WinForms one that carries only the delta. Button and
        /// position are zero, so the handler receives no valid cursor position.
        /// </summary>
        private void Wpfviewer_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var args = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, 0, 0, e.Delta);
            SceneSecondary_MouseWheel(sender, args);
        }
        #endregion secondary view init

        #region view settings

        /// <summary>
        /// Applies a partial settings set. A null collection, or one meant for another view type,
        /// is ignored. Each null entry leaves its current value as it is.
        /// </summary>
        public void ApplySettings(ImplantPlanningViewSettingsCollection settingsToApply)
        {
            if (settingsToApply == null || settingsToApply.TargetImplantPlanningViewType != ImplantPlanningViewType)
                return;
            if (settingsToApply.ShowViewIntersectionMarkersSecondary != null)
                this.ShowViewIntersectionMarkerSecondary = settingsToApply.ShowViewIntersectionMarkersSecondary.Value;
            if (settingsToApply.VisualizationMode != null)
                this.DicomVisualizationMode = settingsToApply.VisualizationMode.Value;
            if (settingsToApply.ShowCutTexture != null)
                this.ShowCutTexture = settingsToApply.ShowCutTexture.Value;
            if (settingsToApply.ShowIndicatorFrame != null)
                this.ShowIndicatorFrame = settingsToApply.ShowIndicatorFrame.Value;
            if (settingsToApply.ApplyCutPlane != null)
                this.ApplyCutPlane = settingsToApply.ApplyCutPlane.Value;
            if (settingsToApply.InvertCutPlane != null)
                this.InvertCutPlane = settingsToApply.InvertCutPlane.Value;
            if (settingsToApply.ActivateOrientationPreview != null)
                this.ActivateOrientationPreview = settingsToApply.ActivateOrientationPreview.Value;
            // The ?? operator keeps the current ShowGrid when the entry is null, the same effect
            // as the null checks around it.
            this.ShowGrid = settingsToApply.ShowGrid ?? this.ShowGrid;
            if (settingsToApply.HideAllIndicatorFrames != null)
                this.HideAllIndicatorFrames = settingsToApply.HideAllIndicatorFrames.Value;
            if (settingsToApply.OpenSpaceRuler != null)
                this.OpenSpaceRuler = settingsToApply.OpenSpaceRuler.Value;
            if (settingsToApply.ShowInvasivePartAs3DSurface != null)
                this.ShowInvasivePartAs3DSurface = settingsToApply.ShowInvasivePartAs3DSurface.Value;
            if (settingsToApply.AutomaticPanoramicCurveDetection != null)
                this.AutomaticPanoramicCurveDetection = settingsToApply.AutomaticPanoramicCurveDetection.Value;
            if (settingsToApply.Flip != null)
                this.IsFlipped = settingsToApply.Flip.Value;
        }

        /// <summary>
        /// Captures a subset of the settings. HideAllIndicatorFrames, OpenSpaceRuler,
        /// ShowInvasivePartAs3DSurface, AutomaticPanoramicCurveDetection and Flip stay null, so
        /// applying the result back leaves those unchanged.
        /// </summary>
        public ImplantPlanningViewSettingsCollection ExtractCurrentSettings()
        {
            return new ImplantPlanningViewSettingsCollection()
            {
                TargetImplantPlanningViewType = this.ImplantPlanningViewType,
                ApplyCutPlane = this.ApplyCutPlane,
                InvertCutPlane = this.InvertCutPlane,
                ShowCutTexture = this.ShowCutTexture,
                ShowIndicatorFrame = this.ShowIndicatorFrame,
                ShowViewIntersectionMarkersSecondary = this.ShowViewIntersectionMarkerSecondary,
                VisualizationMode = this.DicomVisualizationMode,
                ActivateOrientationPreview = this.ActivateOrientationPreview,
                ShowGrid = this.ShowGrid
            };
        }

        #endregion view settings

        #region misc

        /// <summary>
        /// Completes setup that needs a real layout size, then releases the draw lock held during
        /// initialization.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // The size handler runs once, on the first render with a non-zero size; before that
            // the view has no dimensions to fit.
            if (!_renderedImplantPlanningView && ActualWidth > 0 && ActualHeight > 0)
            {
                _renderedImplantPlanningView = true;
                SecondaryView_SizeChanged(this, null);
            }
            // The lock is disposed once and nulled, so later renders skip this step.
            if (m_SuppressDrawLockDuringInitialization != null)
            {
                m_SuppressDrawLockDuringInitialization.Dispose();
                m_SuppressDrawLockDuringInitialization = null;
            }
            base.OnRender(drawingContext);
        }
        #endregion misc

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Releases the scenes, markers, event subscriptions and shared helper entries for this
        /// view. All work sits under the secondaryView null check, and secondaryView is set to null
        /// near the end, so a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (null != secondaryView)
                {
                    if (_MouseCursorHideLock != null)
                    {
                        _MouseCursorHideLock.Dispose();
                        _MouseCursorHideLock = null;
                    }
                    // NaN vectors mark the view frame as invalid after disposal.
                    SecondaryCenter = Vec3.NaN;
                    SecondaryDirectionUp = Vec3.NaN;
                    SecondaryNormal = Vec3.NaN;
                    customRotationWidget.ForEach(crw => crw.Dispose());
                    // A panoramic view clears the whole shared rectangle map and removes its
                    // marker from every open view. Any other view removes only its own entry.
                    if (this.IsPanoramic)
                    {
                        ImplantPlanningHelper.PanoramaIntersectionMappedRectangles.Clear();

                        foreach (var ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            if (ipv.ViewIntersectionMarkerPanorama_Secondary == null)
                                continue;
                            ipv.ViewIntersectionMarkerPanorama_Secondary.Viewer.RemoveObject(ipv.ViewIntersectionMarkerPanorama_Secondary, true);
                            ipv.ViewIntersectionMarkerPanorama_Secondary = null;
                        }

                        ImplantPlanningHelper.FocusedImplantChangedEvent -= FocusedImplantChangedHandling;
                    }
                    else
                    {
                        if (this.Jaw != null && this.Jaw.DicomDataSettings != null)
                            this.Jaw.DicomDataSettings.DensityReferenceChanged -= DicomDataSettings_DensityReferenceChanged;
                        if (ImplantPlanningHelper.PanoramaIntersectionMappedRectangles.ContainsKey(this))
                        {
                            ImplantPlanningHelper.PanoramaIntersectionMappedRectangles[this].Viewer.RemoveObject(ImplantPlanningHelper.PanoramaIntersectionMappedRectangles[this], true);
                            ImplantPlanningHelper.PanoramaIntersectionMappedRectangles.Remove(this);
                        }
                    }

                    // Event handlers are removed before objects are deleted, so no handler runs
                    // against objects being torn down.
                    RemoveGUIAndViewerEvents();


                    // The cut plane is updated while the cut texture object is still in the scene;
                    // the object is removed only afterwards. A scene that is already disposed is
                    // skipped.
                    if (ScenePrimary != null && !ScenePrimary.IsDisposed)
                    {
                        UpdateCutplaneInScenePrimary();
                        ScenePrimary.RemoveObject(CutTextureObjectPrimary, true);
                        _cutTextureObjectPrimary = null;

                        ScenePrimary.RemoveObject(_viewIntersectionMarkerPanorama_Primary, true);
                        _viewIntersectionMarkerPanorama_Primary = null;

                        // Canvas items are cleared by tag, along with the intersection markers
                        // between this view type and every view type.
                        ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(FrameOrScaleTag);
                        ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(2);

                        // should be cleared in all cases
                        ImplantPlanningViewTypeCollection.All.ForEach(ipvType => ImplantPlanningHelper.ClearViewIntersectionMarkerInCanvas(ImplantPlanningHelper.ScenePrimaryCanvas, this.ImplantPlanningViewType, ipvType));
                    }

                    if (SceneSecondary != null && !SceneSecondary.IsDisposed)
                    {
                        SceneSecondary.RemoveObject(_cutTextureObject, true);
                        _cutTextureObject = null;
                    }

                    // Each primary object is detached from its secondary counterpart, so the
                    // primary scene keeps no links into the secondary scene being disposed.
                    foreach (ViewerObject vobj in secondaryView.PrimaryViewObjects)
                    {
                        ViewerObject vobjSecondary = GetSecondary(vobj);
                        if (vobjSecondary != null)
                        {
                            vobj.DeattachViewerObject(vobjSecondary);
                        }
                    }

                    this.DisableContextMenuInSecondaryView = true;
                    Jaw.ImplantPlanningData.OnAutomaticPanoramicCurveDetectionChangedEvent -= ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged;
                    Jaw.ImplantPlanningData.OnSplineCurveStateChangedEvent -= ImplantPlanningData_OnSplineCurveStateChangedEvent;

                    // The back reference is cleared before disposal, so the secondary view no
                    // longer points to this control.
                    secondaryView.ImplantPlanningView = null;
                    secondaryView.Dispose();
                    secondaryView = null;
                    // The control's scene reference and menu items are cleared before the control
                    // itself is disposed.
                    if (_secondaryViewControl != null)
                    {
                        _secondaryViewControl.MyScene = null;
                        _secondaryViewControl.ClearMenuItems();
                        _secondaryViewControl.Dispose();
                        _secondaryViewControl = null;
                    }
                    if (customViewMarker != null)
                        customViewMarker.Dispose();
                    if (customViewMarkerSecondary != null)
                        customViewMarkerSecondary.Dispose();
                }
            }
        }

        #endregion
    }
}
