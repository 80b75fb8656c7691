/*
 * Connects the implant planning view to its viewers and builds the secondary view's icon bar and
 * context menu, then undoes that wiring. InitializeGUIAndViewerEvents subscribes handlers on the
 * primary scene, the jaw, the secondary scene, the secondary view and the primary DICOM object. It
 * adds icons and menu entries that differ between panoramic and non-panoramic views, and it ends
 * by choosing default visualization modes. Jaw_OnToothPartChanged keeps scene objects in step with
 * tooth parts added to or removed from the jaw. SetVisualizationModes limits the mode icons in use
 * and falls back to the first given mode. RemoveGUIAndViewerEvents detaches the handlers and
 * disposes the cursor-hide lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using WF = System.Windows.Forms;
// Disambiguate: there are many name-conflicting names between Forms and Drawing
using Forms = System.Windows.Forms;

using GalaSoft.MvvmLight.Command;

using DentalConfig;
using static DentalConfig.ConfigBase;

using DentalBaseDotNet;
using static DentalBaseDotNet.VoxelationObject;

using DentalData;
using DentalData.ImplantPlanning;

using DentalGUIHelper;


namespace DentalHelperLib
{
    public partial class ImplantPlanningView : UserControl
    {
        /// <summary>
        /// Each block subscribes only when its target object exists, so a view built without a jaw
        /// or a secondary scene skips that part. The matching removals are in
        /// RemoveGUIAndViewerEvents.
        /// </summary>
        private void InitializeGUIAndViewerEvents()
        {
            // ATTENTION: Viewer events need to be removed later!
            if (this.ScenePrimary != null)
            {
                this.ScenePrimary.OnMouseDownObject += this.ScenePrimary_OnMouseDownObject;
                this.ScenePrimary.OnMouseMoveOverObject += this.ScenePrimary_OnMouseMoveOverObject;
            }

            if (this.Jaw != null)
            {
                this.Jaw.OnToothPartChanged += this.Jaw_OnToothPartChanged;
            }

            if (this.SceneSecondary != null)
            {
                this.SceneSecondary.MouseEnter += this.SceneSecondary_MouseEnter;
                this.SceneSecondary.MouseLeave += this.SceneSecondary_MouseLeave;
                this.SceneSecondary.MouseMove += this.SceneSecondary_MouseMove;
                this.SceneSecondary.MouseUp += this.SceneSecondary_MouseUp;
                // MouseUp and MouseDown each get two handlers. The view's own handler is added
                // before the helper's, and standard multicast events run handlers in the order
                // they were added.
                this.SceneSecondary.MouseUp += ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseUp;
                this.SceneSecondary.MouseDown += this.SceneSecondary_MouseDown;
                this.SceneSecondary.MouseDown += ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseDown;
                this.SceneSecondary.MouseDoubleClick += ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseDoubleClick;

                this.SceneSecondary.OnMouseMoveOverObject += this.SceneSecondary_OnMouseMoveOverObject;
                this.SceneSecondary.OnMouseLeaveObject += this.SceneSecondary_OnMouseLeaveObject;
                this.SceneSecondary.OnMouseDownObject += this.SceneSecondary_OnMouseDownObject;
                this.SceneSecondary.MouseWheel += this.SceneSecondary_MouseWheel;
                this.SceneSecondary.OnViewerKeyDown += this.SceneSecondary_OnViewerKeyDown;
                this.SceneSecondary.OnViewerKeyUp += this.SceneSecondary_OnViewerKeyUp;
            }

            if (this.secondaryView != null)
            {
                // This listens on the scene held by secondaryView, not on this.SceneSecondary, and
                // only the secondaryView reference is checked for null.
                secondaryView.SceneSecondary.SizeChanged += this.SecondaryView_SizeChanged;
            }

            // ---
            _secondaryViewControl.AddClickIcon(
                this.SetFocus_clickIcon_click,
                "SecViewClickButtonSetFocus",
                null,
                Translation["SecViewClickIconSetFocusToolTip"],
                null,
                SecondaryViewControl.ControlsList.Menu,
                ImplantPlanningViewSettingType.Undefined,
                false
            );

            // The screenshot icon is loaded by name and colorized here, so it is passed as a ready
            // Bitmap instead of a key.
            Bitmap screenShotIcon = _secondaryViewControl.ColorizeIcon(_secondaryViewControl.GetIconFromString("Screenshot"));

            _secondaryViewControl.AddClickIcon(
                this.MakeScreenshot,
                screenShotIcon,
                null,
                Translation["Screenshot"],
                null,
                SecondaryViewControl.ControlsList.Menu,
                ImplantPlanningViewSettingType.Undefined,
                false
            );

            // Panoramic views get five implant or transversal mode icons, while other views get
            // the space ruler and four mesh mode icons. SetDefaultVisualizationModes at the end
            // then narrows VisualizationModesClickIconsToUse to a subset of these.
            if (this.IsPanoramic)
            {
                _secondaryViewControl.AddClickIcon(this.changeVisualizationMode_clickIcon_click, VisualizationMode.Implant);
                _secondaryViewControl.AddClickIcon(this.changeVisualizationMode_clickIcon_click, VisualizationMode.ImplantMIP);
                _secondaryViewControl.AddClickIcon(this.changeVisualizationMode_clickIcon_click, VisualizationMode.ImplantMIPSmall);
                _secondaryViewControl.AddClickIcon(this.changeVisualizationMode_clickIcon_click, VisualizationMode.ImplantPanoramic);
                _secondaryViewControl.AddClickIcon(this.changeVisualizationMode_clickIcon_click, VisualizationMode.TransversalView);
            }
            else // Not panoramic
            {
                Bitmap spaceRulerIcon = _secondaryViewControl.ColorizeIcon(_secondaryViewControl.GetIconFromString("SpaceRuler"));
                // Unlike the other menu icons, the space ruler gets a generated active-state
                // image, is bound to the OpenSpaceRuler setting, and passes true as the last
                // argument.
                _secondaryViewControl.AddClickIcon(this.OpenSpaceRuler_Click, spaceRulerIcon, _secondaryViewControl.GenerateActiveIcon(spaceRulerIcon), Translation["SpaceRuler"], "SpaceRuler", SecondaryViewControl.ControlsList.Menu, ImplantPlanningViewSettingType.OpenSpaceRuler, true);

                _secondaryViewControl.AddClickIcon(this.changeVisualizationMode_clickIcon_click, VisualizationMode.Mesh);
                _secondaryViewControl.AddClickIcon(this.changeVisualizationMode_clickIcon_click, VisualizationMode.MeshMIP);
                _secondaryViewControl.AddClickIcon(this.changeVisualizationMode_clickIcon_click, VisualizationMode.MeshMIPSmall);
                _secondaryViewControl.AddClickIcon(this.changeVisualizationMode_clickIcon_click, VisualizationMode.MeshSTL);
            }

            // Both keys depend on IsPanoramic, and their order in the call below is swapped by
            // ShowCutTexture. For example, with a panoramic view and ShowCutTexture true, the
            // first key passed is "SecViewClickButtonTextureToggleDisablePanorama" and the second
            // is "SecViewClickButtonTextureToggleEnabledPanorama".
            string toggleEnabledKey = this.IsPanoramic ? "SecViewClickButtonTextureToggleEnabledPanorama" : "SecViewClickButtonTextureToggleEnableNormal";
            string toggleDisabledKey = this.IsPanoramic ? "SecViewClickButtonTextureToggleDisablePanorama" : "SecViewClickButtonTextureToggleDisableNormal";
            _secondaryViewControl.AddIconWithColouredFrame(
                this.toggleShowCutTexture_ClickIcon_Click,
                this.ShowCutTexture ? toggleDisabledKey : toggleEnabledKey,
                this.ShowCutTexture ? toggleEnabledKey : toggleDisabledKey,
                Translation["SecViewClickIconToggleTextureToolTip"],
                Config.ColorParams.GetColor("ImplantPlanningViewToggleCutTexturePrimaryIconBorderColor"),
                Forms.MouseButtons.Left,
                ImplantPlanningViewSettingType.ShowCutTexture
            );

            // This reflects DicomVisualizationMode as it stands now. SetDefaultVisualizationModes,
            // called last, can still replace that mode.
            _secondaryViewControl.UpdateVisualizationModeIndicator(this.DicomVisualizationMode);

            String menuItemDescriptionString = String.Empty;
            // With a tooth part, the default description for the view type is followed by a space
            // and the tooth number in parentheses. Without one, only the default description is
            // shown.
            if (this.ImplantToothPart != null)
            {
                menuItemDescriptionString = $"{ ImplantPlanningHelper.GetImplantPlanningViewDefaultDescriptionString(this.ImplantPlanningViewType) } ({ this.ImplantToothPart.ToothNumberStringForDisplay })";
            }
            else
            {
                menuItemDescriptionString = ImplantPlanningHelper.GetImplantPlanningViewDefaultDescriptionString(this.ImplantPlanningViewType);
            }
            _secondaryViewControl.AddMenuItemText(menuItemDescriptionString);
            _secondaryViewControl.AddMenuSeparator();

            // Non-panoramic views get toggles for grid, cut plane, inverted cut plane and
            // orientation preview. Each starts checked according to the current property or field.
            if (!this.IsPanoramic)
            {
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_Grid"], this.toggleShowGrid_Menu_Click, this.ShowGrid, ImplantPlanningViewSettingType.ShowGrid);

                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_Cutplane"], this.toggleApplyCutPlane_Menu_Click, this.ApplyCutPlane, ImplantPlanningViewSettingType.ApplyCutPlane);
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_Invert"], this.invertCutPlane_Menu_Click, this.InvertCutPlane, ImplantPlanningViewSettingType.InvertCutPlane);

                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_OrientationPreview"], this.ToggleOrientationPreview_Menu_Click, _activateOrientationPreview, ImplantPlanningViewSettingType.ActivateOrientationPreview);
            }
            else // Panoramic
            {
                // The threshold label starts empty and is kept in a field together with the
                // slider, so other code can update them after the menu is built.
                _xRayThresholdMenuLabel = _secondaryViewControl.AddMenuItemText("");
                // The slider's start value and range are the jaw's current X-ray threshold and the
                // primary DICOM object's XRayRange, each cast to int. Because neither Jaw nor
                // PrimaryDicomObject is null-checked here, a panoramic view needs both to be set.
                _xRayThresholdMenuSlider = _secondaryViewControl.AddMenuItemSlider(this.XRayThresholdSlider_ValueChanged, (int)Jaw.DicomDataSettings.CurrentXRayThreshold, (int)PrimaryDicomObject.XRayRange.Min, (int)PrimaryDicomObject.XRayRange.Max);
            }

            // These indicator entries are added for every view type, after the panoramic or
            // non-panoramic block.
            _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_Indicator"], this.toggleShowIndicatorFrame_Menu_Click, this._showIndicatorFrame, ImplantPlanningViewSettingType.ShowIndicatorFrame);
            _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_ViewIntersectionMarker"], this.toggleShowViewIntersectionMarkersInSceneSecondary_Menu_Click, this.ShowViewIntersectionMarkerSecondary, ImplantPlanningViewSettingType.ShowViewIntersectionMarkersSecondary);

            _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_HideAllIndicators"], this.toggleHideAllIndicatorFrames_Menu_Click, this.HideAllIndicatorFrames, ImplantPlanningViewSettingType.HideAllIndicatorFrames);


            // Only the two cross-section view types get the align entry, which always starts
            // unchecked, and the invasive-part surface toggle.
            if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
            {
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_AlignImplantCrosssectionalViews"], this.alignImplantCrossViews_Menu_Click, false, ImplantPlanningViewSettingType.ResetImplantCrosssectionalViews);
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry.ShowInvasivePartsAs3DSurface"], this.ShowInvasivePartAs3DSurface_Menu_Click, ShowInvasivePartAs3DSurface, ImplantPlanningViewSettingType.ShowInvasivePartAs3DSurface);
            }
            
            // Debug-only entries. The context menu entry's checked state is the inverse of
            // DisableContextMenuInSecondaryView, so it shows as checked when the menu is enabled.
            if (Config.ApplicationSettings.ImplantPlanningDebugMode)
            {
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_Context"], this.toggleDisableContextMenu_Menu_Click, !this.DisableContextMenuInSecondaryView, ImplantPlanningViewSettingType.DisableContextMenu);
                _secondaryViewControl.AddMenuItem(
                    "Move menu (DEBUG)",
                    this.MoveMenuDebug_Menu_Click,
                    false,
                    ImplantPlanningViewSettingType.Undefined
                );

                if (this.IsPanoramic)
                {
                    _secondaryViewControl.AddMenuItem("Toggle patch area (DEBUG)", this.togglePanoramaPatchArea_Menu_Click, false, ImplantPlanningViewSettingType.Undefined);
                }

                _secondaryViewControl.AddMenuItem(
                    "TestEntry (DEBUG)",
                    this.testEntry_Menu_Click,
                    false,
                    ImplantPlanningViewSettingType.Undefined
                );
            }

            // Visualization parameter changes on the primary DICOM object are pushed to this view.
            // RemoveGUIAndViewerEvents detaches this handler under the same null check.
            if (this.PrimaryDicomObject != null)
            {
                PrimaryDicomObject.VisualizationParameterChangedEvent += UpdateVisualizationParametersFromPrimaryDicomObject;
            }

            // This runs last, after all mode icons and the mode indicator have been added.
            SetDefaultVisualizationModes();
        }

        /// <summary>
        /// Stores the solid/critical mode, then refreshes the secondary view's icons so they show
        /// the new mode.
        /// </summary>
        public void SetSolidCriticalMode(SolidCriticalMode mode)
        {
            this._currentSolidCriticalMode = mode;
            _secondaryViewControl.UpdateIcons();
        }

        /// <summary>
        /// Panoramic views use TransversalView and Implant. Other views use Mesh and MeshMIPSmall,
        /// and cross-section views also get MeshMIP. The first entry in each list is the fallback
        /// chosen by SetVisualizationModes. For example, a non-panoramic, non-cross-section view in
        /// MeshMIP mode switches to Mesh, because MeshMIP is not in its list.
        /// </summary>
        public void SetDefaultVisualizationModes()
        {
            List<VisualizationMode> modes = new List<VisualizationMode>();
            if (IsPanoramic)
            {
                modes.Add(VisualizationMode.TransversalView);

                modes.Add(VisualizationMode.Implant);
            }
            else
            {
                modes.Add(VisualizationMode.Mesh);
                modes.Add(VisualizationMode.MeshMIPSmall);

                if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                {
                    modes.Add(VisualizationMode.MeshMIP);
                }
            }

            SetVisualizationModes(modes);
        }

        /// <summary>
        /// The list is assigned first and then read back. The count comparison treats a shorter
        /// read-back list as having dropped unsupported modes. Both checks throw only while a
        /// debugger is attached; otherwise execution continues.
        /// </summary>
        public void SetVisualizationModes(List<VisualizationMode> modes)
        {
            _secondaryViewControl.VisualizationModesClickIconsToUse = modes;

            if (this._secondaryViewControl.VisualizationModesClickIconsToUse.Count == 0 && Debugger.IsAttached)
            {
                throw new Exception("At least one visualization mode must be given");
            }
            if (modes.Count != this._secondaryViewControl.VisualizationModesClickIconsToUse.Count && Debugger.IsAttached)
            {
                throw new Exception("Not all given visualization modes are supported by the ImplantPlanningView");
            }

            // If the current mode is not among the modes in use, the first given mode becomes
            // current. An empty list reaching this point makes modes[0] throw, so callers must
            // pass at least one mode.
            if (!_secondaryViewControl.VisualizationModesClickIconsToUse.Contains(this.DicomVisualizationMode))
            {
                this.DicomVisualizationMode = modes[0];
            }
        }

        /// <summary>
        /// Null events or parts are ignored, and only part types in the add/remove collection are
        /// handled. WasAdded is nullable: false means removed, and true means added. Null does
        /// neither, because GetValueOrDefault(true) yields true, which the check below negates, and
        /// GetValueOrDefault(false) yields false.
        /// </summary>
        private void Jaw_OnToothPartChanged(object sender, ChangedEventArgs e)
        {
            if (e == null || e.Part == null) return;
            // ATTENTION: Only add / remove scenePrimary objects here since they also affect sceneSecondary and secondaryViews!

            // Only add and remove newly added or removed teeth etc.
            if (ToothPartTypeCollection.AddRemoveToothPartTypesInOpenImplanPlanningViewsForImplantPlanning.Contains(e.Part.PartType))
            {
                // Item removed
                if (!e.WasAdded.GetValueOrDefault(true))
                {
                    RemoveObject(e.Part);
                }

                // Item added - ONLY if it is a new item
                if (e.WasAdded.GetValueOrDefault(false) && e.Part.PartType != ToothPartType.Undefined && e.Part.PartType != ToothPartType.SmallCone)
                {
                    AddObject(e.Part);
                }
            }
        }

        /// <summary>
        /// The cursor-hide lock is disposed and cleared first, so a second call does not dispose it
        /// again. Several removals below target handlers not subscribed in
        /// InitializeGUIAndViewerEvents. Removing a handler that was never added leaves a standard
        /// delegate unchanged, so those lines are harmless either way.
        /// </summary>
        private void RemoveGUIAndViewerEvents()
        {
            if (_MouseCursorHideLock != null)
            {
                _MouseCursorHideLock.Dispose();
                _MouseCursorHideLock = null;
            }

            if (this.ScenePrimary != null)
            {
                this.ScenePrimary.OnMouseDownObject -= this.ScenePrimary_OnMouseDownObject;
                this.ScenePrimary.OnMouseMoveOverObject -= this.ScenePrimary_OnMouseMoveOverObject;
                // OnViewerFreeformMovement on the primary scene has two different handlers
                // removed, the second one just below.
                this.ScenePrimary.OnViewerFreeformMovement -= ScenePrimary_OnViewerFreeformMovement;

                this.ScenePrimary.MouseUp -= this.ScenePrimary_MouseUp;
                this.ScenePrimary.MouseMove -= this.ScenePrimary_MouseMove;
                this.ScenePrimary.OnViewerFreeformMovement -= ScenePrimary_OnViewerFreeformMovement1;
            }

            if (this.Jaw != null)
            {
                this.Jaw.OnToothPartChanged -= this.Jaw_OnToothPartChanged;
            }

            if (this.SceneSecondary != null)
            {
                this.SceneSecondary.MouseEnter -= this.SceneSecondary_MouseEnter;
                this.SceneSecondary.MouseLeave -= this.SceneSecondary_MouseLeave;
                this.SceneSecondary.MouseMove -= this.SceneSecondary_MouseMove;
                this.SceneSecondary.MouseUp -= this.SceneSecondary_MouseUp;
                this.SceneSecondary.MouseUp -= ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseUp;
                this.SceneSecondary.MouseDown -= this.SceneSecondary_MouseDown;
                this.SceneSecondary.MouseDown -= ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseDown;
                this.SceneSecondary.MouseDoubleClick -= ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseDoubleClick;

                this.SceneSecondary.OnMouseMoveOverObject -= this.SceneSecondary_OnMouseMoveOverObject;
                this.SceneSecondary.OnMouseLeaveObject -= this.SceneSecondary_OnMouseLeaveObject;
                this.SceneSecondary.OnMouseDownObject -= this.SceneSecondary_OnMouseDownObject;
                this.SceneSecondary.MouseWheel -= this.SceneSecondary_MouseWheel;
                this.SceneSecondary.OnViewerKeyDown -= this.SceneSecondary_OnViewerKeyDown;
                this.SceneSecondary.OnViewerKeyUp -= this.SceneSecondary_OnViewerKeyUp;
                // The secondary scene's freeform movement handler is removed here as well, though
                // InitializeGUIAndViewerEvents does not add it.
                this.SceneSecondary.OnViewerFreeformMovement -= this.SceneSecondary_OnViewerFreeformMovement;
            }

            if (this.secondaryView != null)
            {
                // This mirrors the subscription on the scene inside secondaryView and uses the
                // same null check on secondaryView.
                this.secondaryView.SceneSecondary.SizeChanged -= this.SecondaryView_SizeChanged;
            }

            if (this.PrimaryDicomObject != null)
            {
                this.PrimaryDicomObject.VisualizationParameterChangedEvent -= this.UpdateVisualizationParametersFromPrimaryDicomObject;
            }
        }
    }
}
