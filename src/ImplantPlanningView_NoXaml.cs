/*
 * Connects the implant planning view to its primary scene, secondary viewer, jaw model and primary
 * DICOM volume, and fills the secondary view control with click icons, sliders and menu entries.
 * InitializeGUIAndViewerEvents subscribes the handlers, builds the icons and menu according to
 * IsPanoramic, the view type and debug mode, and then picks the default visualization modes
 * through SetDefaultVisualizationModes and SetVisualizationModes. UpdateMenuItemForCustomAlignment
 * rebuilds one menu entry from the jaw's reference direction objects. RemoveGUIAndViewerEvents
 * undoes the subscriptions and releases the cursor hide lock, so it has to run before the view is
 * dropped while the scenes, jaw or volume live on.
 */
using DentalConfig;
using DentalConfigControl;
using DentalData;
using DentalData.Helper.Wrappers;
using DentalDataVisualization.Base;
using DentalGUIHelper;
using DentalProcessors.Models.Interface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VoxelationLibraryV23;
using static DentalConfig.ConfigBase;

namespace DentalHelperLib
{
    public partial class ImplantPlanningView : UserControl
    {

        #region GUI and viewer event handling (init and cleanup)

        /// <summary>
        /// Each event source is null-checked on its own, so the view can still be built when a
        /// scene, the jaw or the volume is absent. Icons are added before the menu entries, and the
        /// default visualization modes are applied only at the end, after the mode icons exist.
        /// </summary>
        private void InitializeGUIAndViewerEvents()
        {
            //Setup event handling

            //ScenePrimary
            if (ScenePrimary != null)
            {
                ScenePrimary.OnMouseDownObject += ScenePrimary_OnMouseDownObject;
                ScenePrimary.OnMouseMoveOverObject += ScenePrimary_OnMouseMoveOverObject;
            }

            //Jaw
            if (Jaw != null)
            {
                Jaw.OnToothPartChanged += Jaw_OnToothPartChanged;
            }

            //SceneSecondary
            if (SceneSecondary != null)
            {
                // mouse move, up and down
                SceneSecondary.MouseEnter += SceneSecondary_MouseEnter;
                SceneSecondary.MouseLeave += SceneSecondary_MouseLeave;
                SceneSecondary.MouseMove += SceneSecondary_MouseMove;
                SceneSecondary.MouseUp += SceneSecondary_MouseUp;
                // MouseUp gets two handlers here: the view's own and the shared helper's.
                // RemoveGUIAndViewerEvents detaches each of them separately.
                SceneSecondary.MouseUp += ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseUp;
                SceneSecondary.MouseDown += SceneSecondary_MouseDown;
                SceneSecondary.MouseDoubleClick += ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseDoubleClick;

                // interaction
                SceneSecondary.OnMouseMoveOverObject += SceneSecondary_OnMouseMoveOverObject;
                SceneSecondary.OnMouseLeaveObject += SceneSecondary_OnMouseLeaveObject;
                SceneSecondary.OnMouseDownObject += SceneSecondary_OnMouseDownObject;
                SceneSecondary.MouseWheel += SceneSecondary_MouseWheel;
                SceneSecondary.OnViewerKeyDown += SceneSecondary_OnViewerKeyDown;
                SceneSecondary.OnViewerKeyUp += SceneSecondary_OnViewerKeyUp;
            }

            //ImplantPlanningViewPanning
            if (secondaryView != null)
            {
                // Only secondaryView is null-checked here, so its SceneSecondary must already
                // exist when secondaryView is set.
                secondaryView.SceneSecondary.SizeChanged += SecondaryView_SizeChanged;
            }

            _secondaryViewControl.AddClickIcon(SetFocus_clickIcon_click, "SecViewClickButtonSetFocus", null, Translation["SecViewClickIconSetFocusToolTip"], null, SecondaryViewControl.ControlsList.Menu, ImplantPlanningViewSettingType.Undefined, false);

            var screenshotIcon = _secondaryViewControl.ColorizeIcon(_secondaryViewControl.GetIconFromString("Screenshot"));
            _secondaryViewControl.AddClickIcon(this.MakeScreenshot, screenshotIcon, null, Translation["Screenshot"], null, SecondaryViewControl.ControlsList.Menu, ImplantPlanningViewSettingType.Undefined, false);

            // Panoramic views get the DVG mode icons plus ParaPerspective. Other views get the
            // space ruler and the Original and PseudoIso mode icons. SetVisualizationModes later
            // narrows which of these modes are in use.
            if(IsPanoramic)
            {
                _secondaryViewControl.AddClickIcon(changeVisualizationMode_clickIcon_click, DentalBaseDotNet.VoxelationObject.VisualizationMode.DvgMono);
                _secondaryViewControl.AddClickIcon(changeVisualizationMode_clickIcon_click, DentalBaseDotNet.VoxelationObject.VisualizationMode.DvgCrisp);
                _secondaryViewControl.AddClickIcon(changeVisualizationMode_clickIcon_click, DentalBaseDotNet.VoxelationObject.VisualizationMode.DvgCore);
                _secondaryViewControl.AddClickIcon(changeVisualizationMode_clickIcon_click, DentalBaseDotNet.VoxelationObject.VisualizationMode.DvgMonoCved);
                _secondaryViewControl.AddClickIcon(changeVisualizationMode_clickIcon_click, DentalBaseDotNet.VoxelationObject.VisualizationMode.ParaPerspective); 
            }
            else
            {
                //Space ruler
                var SpaceRulerIcon = _secondaryViewControl.ColorizeIcon(_secondaryViewControl.GetIconFromString("SpaceRuler"));
                _secondaryViewControl.AddClickIcon(this.OpenSpaceRuler_Click, SpaceRulerIcon, _secondaryViewControl.GenerateActiveIcon(SpaceRulerIcon), Translation["SpaceRuler"], "SpaceRuler", SecondaryViewControl.ControlsList.Menu, ImplantPlanningViewSettingType.OpenSpaceRuler, true);
                _secondaryViewControl.AddClickIcon(changeVisualizationMode_clickIcon_click, DentalBaseDotNet.VoxelationObject.VisualizationMode.Original);
                _secondaryViewControl.AddClickIcon(changeVisualizationMode_clickIcon_click, DentalBaseDotNet.VoxelationObject.VisualizationMode.PseudoIso);
                _secondaryViewControl.AddClickIcon(changeVisualizationMode_clickIcon_click, DentalBaseDotNet.VoxelationObject.VisualizationMode.PseudoIso2);
                _secondaryViewControl.AddClickIcon(changeVisualizationMode_clickIcon_click, DentalBaseDotNet.VoxelationObject.VisualizationMode.PseudoIsoInverse);
            }

            // The icon resource names depend on the view kind. In a panoramic view with
            // ShowCutTexture true, for example, the first name passed below is
            // "SecViewClickButtonTextureToggleDisablePanorama" and the second is
            // "SecViewClickButtonTextureToggleEnabledPanorama". With ShowCutTexture false the two
            // are swapped.
            var buttonToggleCutTextureVisibleString = IsPanoramic ? "SecViewClickButtonTextureToggleEnabledPanorama" : "SecViewClickButtonTextureToggleEnableNormal";
            var buttonToggleCutTextureHiddenString = IsPanoramic ? "SecViewClickButtonTextureToggleDisablePanorama" : "SecViewClickButtonTextureToggleDisableNormal";

            _secondaryViewControl.AddIconWithColouredFrame(toggleShowCutTexture_ClickIcon_Click,
                ShowCutTexture ? buttonToggleCutTextureHiddenString : buttonToggleCutTextureVisibleString,
                ShowCutTexture ? buttonToggleCutTextureVisibleString : buttonToggleCutTextureHiddenString,
                Translation["SecViewClickIconToggleTextureToolTip"],
                Config.ColorParams.GetColor("ImplantPlanningViewToggleCutTexturePrimaryIconBorderColor"),
                System.Windows.Forms.MouseButtons.Left, ImplantPlanningViewSettingType.ShowCutTexture);

            // The indicator shows the mode that is current at this point.
            // SetDefaultVisualizationModes near the end of this method may still change that mode.
            _secondaryViewControl.UpdateVisualizationModeIndicator(DicomVisualizationMode);
            var labelText = string.Empty;
            // With a tooth part the label reads as the view type's default description followed by
            // the tooth number in parentheses. Without one it is just the description.
            if(ImplantToothPart != null)
            {
                labelText = ImplantPlanningHelper.GetImplantPlanningViewDefaultDescriptionString(ImplantPlanningViewType) + " (" + this.ImplantToothPart.ToothNumberStringForDisplay + ")";
            }
            else
            {
                labelText = ImplantPlanningHelper.GetImplantPlanningViewDefaultDescriptionString(ImplantPlanningViewType);
            }
            
            _secondaryViewControl.AddMenuItemText(labelText, null);

            _secondaryViewControl.AddMenuSeparator();

            // Both labels start with empty text, which is not filled in here. The sliders span 0
            // to 1000 and start from the helper's RelativeBrightness1000 and RelativeContrast1000
            // values.
            _brightnessMenuLabel = _secondaryViewControl.AddMenuItemText("", false);
            _brightnessMenuSlider = _secondaryViewControl.AddMenuItemSlider(BrightnessSlider_ValueChanged, _dicomBrightnessContrastHelper.RelativeBrightness1000, 0, 1000, false);
            _contrastMenuLabel = _secondaryViewControl.AddMenuItemText("", false);
            _contrastMenuSlider = _secondaryViewControl.AddMenuItemSlider(ContrastSlider_ValueChanged, _dicomBrightnessContrastHelper.RelativeContrast1000, 0, 1000, false);

            // Grid, cut plane clipping, inversion and orientation preview are offered only outside
            // panoramic views. Panoramic views get an X-ray threshold slider instead.
            if(!IsPanoramic)
            {
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_Grid"], this.toggleShowGrid_Menu_Click, this.ShowGrid, ImplantPlanningViewSettingType.ShowGrid);
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry.ClipByCutPlaneIn3DView"], this.toggleApplyCutPlane_Menu_Click, this.ApplyCutPlane, ImplantPlanningViewSettingType.ApplyCutPlane);
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_Invert"], this.invertCutPlane_Menu_Click, this.InvertCutPlane, ImplantPlanningViewSettingType.InvertCutPlane);
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_OrientationPreview"], this.ToggleOrientationPreview_Menu_Click, _activateOrientationPreview, ImplantPlanningViewSettingType.ActivateOrientationPreview);
            }
            else
            {
                _xRayThresholdMenuLabel = _secondaryViewControl.AddMenuItemText("", true);
                // Jaw and PrimaryDicomObject are dereferenced without a null check here, so a
                // panoramic view needs both to be set. The threshold and the range bounds are cast
                // to int, which truncates any fraction.
                _xRayThresholdMenuSlider = _secondaryViewControl.AddMenuItemSlider(this.XRayThresholdSlider_ValueChanged, (int)Jaw.DicomDataSettings.CurrentXRayThreshold, (int)PrimaryDicomObject.XRayRange.Min, (int)PrimaryDicomObject.XRayRange.Max, true);
            }
            
            _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry.ShowIndicatorIn3DView"], this.toggleShowIndicatorFrame_Menu_Click, this._showIndicatorFrame, ImplantPlanningViewSettingType.ShowIndicatorFrame);
            _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_ViewIntersectionMarker"], this.toggleShowViewIntersectionMarkersInSceneSecondary_Menu_Click, this.ShowViewIntersectionMarkerSecondary, ImplantPlanningViewSettingType.ShowViewIntersectionMarkersSecondary);
            _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry.HideAllIndicatorsIn3DView"], this.toggleHideAllIndicatorFrames_Menu_Click, this.HideAllIndicatorFrames, ImplantPlanningViewSettingType.HideAllIndicatorFrames);

            // Only the two implant cross-section view types get the align and invasive-part
            // entries.
            if(this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
            {
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_AlignImplantCrosssectionalViews"], this.alignImplantCrossViews_Menu_Click, false, ImplantPlanningViewSettingType.ResetImplantCrosssectionalViews);
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry.ShowInvasivePartsAs3DSurface"], this.ShowInvasivePartAs3DSurface_Menu_Click, this.ShowInvasivePartAs3DSurface, ImplantPlanningViewSettingType.ShowInvasivePartAs3DSurface);
            }

            UpdateMenuItemForCustomAlignment();
            
            // These entries appear only in debug mode. The context menu entry is passed the
            // negation of DisableContextMenuInSecondaryView, so it starts checked while the menu
            // is enabled.
            if (Config.ApplicationSettings.ImplantPlanningDebugMode)
            {
                _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry_Context"], this.toggleDisableContextMenu_Menu_Click, !this.DisableContextMenuInSecondaryView, ImplantPlanningViewSettingType.DisableContextMenu);
                _secondaryViewControl.AddMenuItem("Move menu (DEBUG)", this.MoveMenuDebug_Menu_Click, false, ImplantPlanningViewSettingType.Undefined);
                if (IsPanoramic)
                    _secondaryViewControl.AddMenuItem("Toggle patch area (DEBUG)", this.togglePanoramaPatchArea_Menu_Click, false, ImplantPlanningViewSettingType.Undefined);
                _secondaryViewControl.AddMenuItem("TestEntry (DEBUG)", this.testEntry_Menu_Click, false, ImplantPlanningViewSettingType.Undefined);
            }

            //Link the primary
            if (PrimaryDicomObject != null)
            {
                // Visualization parameter changes on the primary volume are pushed into this view.
                // The matching unsubscription is in RemoveGUIAndViewerEvents.
                PrimaryDicomObject.VisualizationParameterChangedEvent += UpdateVisualizationParametersFromPrimaryDicomObject;
            }

            // This can replace DicomVisualizationMode when the current mode is not among the
            // defaults for this view.
            SetDefaultVisualizationModes();

            // The argument is true only while the view shows ParaPerspective.
            _secondaryViewControl.ChangeXrayPanoramicModeMenuItems(this.DicomVisualizationMode == DentalBaseDotNet.VoxelationObject.VisualizationMode.ParaPerspective);
        }
               
        /// <summary>
        /// Rebuilds the "align to direction object" menu entry for custom views that have a jaw.
        /// The old entry is removed before the new one is added, so repeated calls do not stack
        /// duplicates. If there are no reference direction objects, or the collection is null,
        /// nothing changes and any earlier entry stays. For example, three reference objects give
        /// one parent entry with no click handler of its own and three unchecked subitems.
        /// </summary>
        public void UpdateMenuItemForCustomAlignment()
        {
            if (ImplantPlanningViewType != ImplantPlanningViewType.Custom || Jaw == null)
                return;

            if (Jaw.ImplantPlanningData?.ReferenceDirectionObjects?.Count > 0)
            {
                _secondaryViewControl.RemoveMenuItem(ImplantPlanningViewSettingType.AlignToReferenceDirectionObject);

                var newEntryAlignToDirectionObject = _secondaryViewControl.AddMenuItem(Translation["SecondaryViewMenuEntry.AlignToDirectionObject"], null, false, ImplantPlanningViewSettingType.AlignToReferenceDirectionObject);
                foreach (var referenceDirectionObject in Jaw.ImplantPlanningData?.ReferenceDirectionObjects)
                {
                    var dropDownEntry = new System.Windows.Forms.ToolStripMenuItem();
                    dropDownEntry.Text = referenceDirectionObject.ReferenceDirectionName;
                    dropDownEntry.Click += alignToDirectionObject_Menu_Click;
                    dropDownEntry.Checked = false;
                    // The Tag keeps the reference object so the shared click handler can tell
                    // which subitem was chosen.
                    dropDownEntry.Tag = referenceDirectionObject;
                    newEntryAlignToDirectionObject.DropDownItems.Add(dropDownEntry);
                }
            }
        }

        /// <summary>
        /// Stores the mode and refreshes the icons at once, so the icons reflect it without waiting
        /// for another update.
        /// </summary>
        public void SetSolidCriticalMode(SolidCriticalMode mode)
        {
            _currentSolidCriticalMode = mode;
            _secondaryViewControl.UpdateIcons();
        }

        /// <summary>
        /// Builds the default mode list for this view. Panoramic views get ParaPerspective and
        /// DvgMono. Other views get Original and PseudoIso2, and implant cross-section views also
        /// get PseudoIso. The list is then handed to SetVisualizationModes.
        /// </summary>
        public void SetDefaultVisualizationModes()
        {
            var defaultCtVisualizationModes = new List<DentalBaseDotNet.VoxelationObject.VisualizationMode>() {  };

            if(IsPanoramic)
            {
                defaultCtVisualizationModes.Add(DentalBaseDotNet.VoxelationObject.VisualizationMode.ParaPerspective); //first one is used as initial mode
                defaultCtVisualizationModes.Add(DentalBaseDotNet.VoxelationObject.VisualizationMode.DvgMono);
            }
            else
            {
                defaultCtVisualizationModes.Add(DentalBaseDotNet.VoxelationObject.VisualizationMode.Original);  //first one is used as initial mode
                defaultCtVisualizationModes.Add(DentalBaseDotNet.VoxelationObject.VisualizationMode.PseudoIso2);
                if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                    defaultCtVisualizationModes.Add(DentalBaseDotNet.VoxelationObject.VisualizationMode.PseudoIso);
            }

            SetVisualizationModes(defaultCtVisualizationModes);
        }

        /// <summary>
        /// Assigns the list to the control, then reads it back through the property. Callers must
        /// pass at least one mode, because the fallback below takes modes[0].
        /// </summary>
        public void SetVisualizationModes(List<DentalBaseDotNet.VoxelationObject.VisualizationMode> modes)
        {
            _secondaryViewControl.VisualizationModesClickIconsToUse = modes;
            // Both checks throw only while a debugger is attached. Otherwise execution continues
            // without them.
            if (_secondaryViewControl.VisualizationModesClickIconsToUse.Count == 0 && Debugger.IsAttached)
            {
                throw new Exception("At least one visualization mode must be given");
            }

            // If the property returns the same list that was assigned, the counts always match. A
            // mismatch can only come from the control returning a reduced list.
            if (modes.Count != _secondaryViewControl.VisualizationModesClickIconsToUse.Count && Debugger.IsAttached)
            {
                throw new Exception("Not all given visualization modes are supported by the ImplantPlanningView");
            }

            if (!_secondaryViewControl.VisualizationModesClickIconsToUse.Contains(DicomVisualizationMode))
            {
                // For example, a non-panoramic view whose current mode is DvgMono falls back to
                // Original, the first default.
                DicomVisualizationMode = modes[0];
            }
        }

        /// <summary>
        /// Reacts only to parts whose type is in the add/remove collection for open planning views.
        /// A removal is forwarded to RemoveObject. An addition is forwarded to AddObject unless the
        /// part type is None or Undefined.
        /// </summary>
        private void Jaw_OnToothPartChanged(object sender, ChangedEventArgs e)
        {
            //Only act when needed
            if (e == null || e.Part == null)
            {
                return;
            }

            if (ToothPartTypeCollection.AddRemoveToothPartTypesInOpenImplanPlanningViewsForImplantPlanning.Contains(e.Part.PartType))
            {
                if (e.WasAdded == false)
                {
                    //Removing is the same as removing the object
                    RemoveObject(e.Part);
                }
                if (e.WasAdded == true && e.Part.PartType != ToothPartType.None && e.Part.PartType != ToothPartType.Undefined)
                {
                    AddObject(e.Part);
                }
            }
        }

        /// <summary>
        /// Mirrors InitializeGUIAndViewerEvents and also detaches several more handlers. Detaching
        /// a handler that is not attached leaves the event's handlers unchanged.
        /// </summary>
        private void RemoveGUIAndViewerEvents()
        {
            // The lock is disposed first and then set to null, so a second call does not dispose
            // it again.
            if(_MouseCursorHideLock != null)
            {
                _MouseCursorHideLock.Dispose();
                _MouseCursorHideLock = null;
            }

            //ScenePrimary
            if (ScenePrimary != null)
            {                
                ScenePrimary.OnMouseDownObject -= ScenePrimary_OnMouseDownObject;
                ScenePrimary.OnMouseMoveOverObject -= ScenePrimary_OnMouseMoveOverObject;
                // Two different freeform-movement handlers are detached from the same event, as
                // well as MouseUp and MouseMove.
                ScenePrimary.OnViewerFreeformMovement -= ScenePrimary_OnViewerFreeformMovement;
                ScenePrimary.MouseUp -= ScenePrimary_MouseUp;
                ScenePrimary.MouseMove -= ScenePrimary_MouseMove;
                ScenePrimary.OnViewerFreeformMovement -= ScenePrimary_OnViewerFreeformMovement1;
            }

            //Jaw
            if(Jaw != null)
            {
                Jaw.OnToothPartChanged -= Jaw_OnToothPartChanged;
            }

            //SceneSecondary
            if (SceneSecondary != null)
            {                
                // mouse move, up and down
                SceneSecondary.MouseEnter -= SceneSecondary_MouseEnter;
                SceneSecondary.MouseLeave -= SceneSecondary_MouseLeave;
                SceneSecondary.MouseMove -= SceneSecondary_MouseMove;
                SceneSecondary.MouseUp -= SceneSecondary_MouseUp;
                // Each of the two MouseUp handlers added during init is removed separately.
                SceneSecondary.MouseUp -= ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseUp;               
                SceneSecondary.MouseDown -= SceneSecondary_MouseDown;
                SceneSecondary.MouseDoubleClick -= ImplantPlanningHelper.FocusInactiveImplant_Viewer_MouseDoubleClick;
                
                // interaction                
                SceneSecondary.OnMouseMoveOverObject -= SceneSecondary_OnMouseMoveOverObject;
                SceneSecondary.OnMouseLeaveObject -= SceneSecondary_OnMouseLeaveObject;
                SceneSecondary.OnMouseDownObject -= SceneSecondary_OnMouseDownObject;
                SceneSecondary.MouseWheel -= SceneSecondary_MouseWheel;
                SceneSecondary.OnViewerKeyDown -= SceneSecondary_OnViewerKeyDown;
                SceneSecondary.OnViewerKeyUp -= SceneSecondary_OnViewerKeyUp;
                // Freeform movement on the secondary scene is detached here as well.
                SceneSecondary.OnViewerFreeformMovement -= SceneSecondary_OnViewerFreeformMovement;
            }

            // Uses the same guard as the subscription in InitializeGUIAndViewerEvents.
            if (secondaryView != null)
                secondaryView.SceneSecondary.SizeChanged -= SecondaryView_SizeChanged;

            //Dicom
            if (PrimaryDicomObject != null)
            {
                // Removing this handler stops the primary volume from updating this view after
                // cleanup.
                PrimaryDicomObject.VisualizationParameterChangedEvent -= UpdateVisualizationParametersFromPrimaryDicomObject;
            }
        }

        #endregion GUI and viewer event handling (init and cleanup)
    }
}
