/*
 * Handles the right-button drag of the secondary cut plane in the primary scene, sets up the
 * secondary viewer, carries view settings in and out, and tears the view down. The secondary plane
 * is held in three shared vectors: SecondaryCenter, SecondaryDirectionUp and SecondaryNormal. A
 * right mouse-down on a rotation widget or the cut texture object saves the scene's selection mode
 * and freeform settings and installs freeform settings built from those vectors. It also switches
 * off mouse collision on other objects and records their old states in
 * mousecollidersforViewerObjects. During the drag, ScenePrimary_OnViewerFreeformMovement rewrites
 * the vectors from the moved objects' positions. Dispose unhooks events, removes the objects this
 * view added to both scenes and shared helper state, and disposes the secondary viewer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.UI;
using DentalData;
using DentalGUIHelper;
using static DentalData.Config;
using Color = System.Drawing.Color;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Forms = System.Windows.Forms;
using Viewer = DentalBaseDotNet.Viewer;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

namespace DentalHelperLib
{
	/// <summary>
	/// Interaction logic for ImplantPlanningView.xaml
	/// </summary>
	public partial class ImplantPlanningView : UserControl
	{
		private void Vobj2_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
		{
			// Proceeds only for the right button with the modifier state not exactly Control or
			// exactly Shift, and only when no freeform drag is running in this view, another view
			// or the clicked object's viewer.
			if (FreeformingOngoing || Forms.Control.MouseButtons != Forms.MouseButtons.Right || Forms.Control.ModifierKeys == Forms.Keys.Control || Forms.Control.ModifierKeys == Forms.Keys.Shift || OtherFreeformingOngoing || argsMayBeNull.ViewerObject.Viewer.IsFreeformingGoingOnRightNow(false))
			{
				return;
			}

			// Set before any scene state changes, so a further mouse-down during the drag returns
			// at the gate above.
			FreeformingOngoing = true;

			// The backup flags record that the saved polygon selection mode and freeform settings
			// hold real values.
			polygonSelectionModeBackup = ScenePrimary.PolygonSelectionMode;
			ScenePrimary.PolygonSelectionMode = PolygonSelectionMode.None;
			polygonSelectionModeBackupMade = true;

			freeformBackup = ScenePrimary.FreeformSettings;
			freeformSettingsBackupMade = true;

			// Rotation is the default. Widgets 2 and 3 turn about SecondaryDirectionUp, 0 and 1
			// about SecondaryDirectionRight, and 4 to 7 about SecondaryNormal; the cut texture
			// object is moved instead. An object matching no branch still rotates, gets the Custom
			// direction type at the check below, and has no direction assigned here.
			FreeformSettings fs = new FreeformSettings();
			fs.type = FreeformType.Rotate;
			ScenePrimary.FreeformButtons = ViewerMouseButtons.Left;
			if (argsMayBeNull.ViewerObject == customRotationWidget[2] ||
			    argsMayBeNull.ViewerObject == customRotationWidget[3])
			{
				fs.Direction = SecondaryDirectionUp;
				fs.DirectionType = FreeformDirectionType.Custom;
			}
			else if (argsMayBeNull.ViewerObject == customRotationWidget[0] ||
			         argsMayBeNull.ViewerObject == customRotationWidget[1])
			{
				fs.Direction = SecondaryDirectionRight;
				fs.DirectionType = FreeformDirectionType.Custom;
			}
			else if (argsMayBeNull.ViewerObject == customRotationWidget[4] ||
			         argsMayBeNull.ViewerObject == customRotationWidget[6])
			{
				fs.Direction = SecondaryNormal;
				fs.DirectionType = FreeformDirectionType.Custom;
			}
			else if (argsMayBeNull.ViewerObject == customRotationWidget[7] ||
			         argsMayBeNull.ViewerObject == customRotationWidget[5])
			{
				fs.Direction = SecondaryNormal;
				fs.DirectionType = FreeformDirectionType.Custom;
			}
			else if (argsMayBeNull.ViewerObject == CutTextureObjectPrimary)
			{
				CutTextureObjectPrimary.FreeformingAllowed = true;
				fs.type = FreeformType.Move;
				fs.DirectionType = FreeformDirectionType.Alignment;
			}
			argsMayBeNull.ViewerObject.FreeformingAllowed = true;
			// Every kind of drag pivots on the current plane center.
			fs.CenterPoint = SecondaryCenter;
			fs.CenterPointType = FreeformCenterPointType.Custom;
			fs.MoveRotateScaleAll = false;
			fs.UseFreeformMovementGroupIds = true;
			fs.DisableFreeformAutoBackup = true;
			fs.MoveRotateScaleAll = false;
			fs.UseFreeformMovementGroupIds = true;
			fs.DisableFreeformAutoBackup = true;
			CutTextureObjectPrimary.FreeformingAllowed = true;
			// The group id works together with UseFreeformMovementGroupIds, which is set on fs
			// above.
			CutTextureObjectPrimary.FreeformMovementGroupId = 801;
			// Moves keep the Alignment direction type; every rotation ends with the Custom
			// direction type.
			if (fs.type != FreeformType.Move) fs.DirectionType = FreeformDirectionType.Custom;
			ScenePrimary.FreeformButtons = ViewerMouseButtons.Left;
			ScenePrimary.FreeformSettings = fs;

			// set custom rotation widgets reachable
			customRotationWidget.ForEach(crw => { crw.FreeformingAllowed = true; });

			// make all objects in sceneprimary pickable (ignore mouse collisions) but remember so they can be freed afterwards
			foreach (ViewerObject v in ScenePrimary.ViewerObjects)
			{
				// The ContainsKey check keeps the first recorded collider state, so a second drag
				// cannot overwrite an original value with Off. The dragged object, the widgets and
				// the cut texture object stay hit-testable.
				if (mousecollidersforViewerObjects.ContainsKey(v) == false && v != argsMayBeNull.ViewerObject && customRotationWidget.Contains(v) == false && CutTextureObjectPrimary != v)
				{
					mousecollidersforViewerObjects.Add(v, v.IsMouseCollider);
					v.IsMouseCollider = MouseColliderState.Off;
				}
			}
		}

		/// <summary>
		/// Keeps the plane vectors in step with whatever the drag moves;
		/// vobjThatWasOriginallyMovedByMouseIfDifferent is the object the mouse actually grabbed.
		/// </summary>
		private void ScenePrimary_OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
		{
			// The center follows the cut texture object only when that object moved without being
			// the one grabbed by the mouse.
			if (vobj == CutTextureObjectPrimary && vobj != vobjThatWasOriginallyMovedByMouseIfDifferent)
			{
				SecondaryCenter = relativeMatrix.Mult(SecondaryCenter);
				// update all my 3D marker lines to follow the 3d view marker movement
				UpdateView(true);
			}

			// Up is rebuilt from the vector between the center and widget 0 or 1. For example,
			// with the center at (0,0,0) and widget 0 at (0,5,0), up is -((0,0,0)-(0,5,0)) =
			// (0,5,0). Widget 1 at (0,-5,0) yields the same (0,5,0) without negation.
			if (vobj == customRotationWidget[0])
			{
				SecondaryDirectionUp = -(SecondaryCenter - vobj.GetCenter());
			}
			else if (vobj == customRotationWidget[1])
			{
				SecondaryDirectionUp = (SecondaryCenter - vobj.GetCenter());
			}

			// The normal is the cross product of up with the center-to-widget offset. Widget 3's
			// result is negated, so widgets on opposite sides of the center give the same normal.
			if (vobj == customRotationWidget[2])
			{
				SecondaryNormal = SecondaryDirectionUp.Cross(SecondaryCenter - vobj.GetCenter());
			}
			else if (vobj == customRotationWidget[3])
			{
				SecondaryNormal = -SecondaryDirectionUp.Cross(SecondaryCenter - vobj.GetCenter());
			}
		}

		private void InitializeSecondaryScene()
		{
			// Bind scene to viewer
			if (secondaryView.SceneContainer is WPFViewer && SceneSecondary.IsInitialized == false)
			{
				// The viewer is given the native handle of the main CAD window.
				WindowInteropHelper helper = new WindowInteropHelper(ImplantPlanningHelper.DentalCADWindow);

				WPFViewer wpfviewer = secondaryView.SceneContainer as WPFViewer;
				wpfviewer.SetHandle(helper.Handle);
				wpfviewer.SetScene(SceneSecondary, false);

				wpfviewer.Initialize();


				// remove the viewer from the SecondaryViewControl
				_secondaryViewControl.Controls.Remove(_secondaryViewControl.MyScene);

				// add the secondary viewer control (as part of the WindowsFormsHost)
				var host = new WinFormsViewerHost
				{
					Child = _secondaryViewControl,
					MinWidth = 30,
					Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(AssignedColor.A, AssignedColor.R, AssignedColor.G, AssignedColor.B))
				};
				// The Forms control, the host and the WPF viewer all use AssignedColor as their
				// background.
				_secondaryViewControl.BackColor = AssignedColor;
				// A negative z-index draws the host behind the other children of the grid.
				Panel.SetZIndex(host, -1);
				Grid.SetColumn(host, 1);

				// The host is added only when the grid holds exactly one child, so the grid never
				// gets a second host.
				if (wpfGrid.Children.Count == 1)
				{
					wpfGrid.Children.Add(host);
				}

				wpfviewer.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(AssignedColor.A, AssignedColor.R, AssignedColor.G, AssignedColor.B));

				// Wheel input from the WPF viewer is routed to the same handler the Forms scene
				// uses.
				wpfviewer.MouseWheel += new System.Windows.Input.MouseWheelEventHandler(Wpfviewer_MouseWheel);
			}

			// Runs whether or not the binding block above executed.
			InitializeSecondaryView();

			// Setup Scene Behavior
			SceneSecondary.MouseViewRotate = (ViewerMouseButtons)ViewerMouseButtons.All;
			// Zero clears these mouse-button and key flags, disabling wheel zoom and keyboard
			// panning. Debug mode additionally enables the 3D mouse, left/right panning and touch
			// input.
			SceneSecondary.MouseWheelZoom = 0;
			SceneSecondary.KeyboardViewMove = 0;
			SceneSecondary.Input3DMouseEnabled = ApplicationSettings.ImplantPlanningDebugMode ? true : false;
			SceneSecondary.MouseViewMove = ApplicationSettings.ImplantPlanningDebugMode ? ViewerMouseButtons.Left | ViewerMouseButtons.Right : 0;
			SceneSecondary.SetRotationCenterByMouseWheelClickDisabled = true;
			// The crosshair cursor is loaded as an embedded resource scoped to this type's
			// namespace.
			SceneSecondary.Cursor = new Cursor(this.GetType(), "Crosshair5.cur");
			SceneSecondary.CursorOnFocus = new Cursor(this.GetType(), "Crosshair5.cur");
			SceneSecondary.InputDeviceHotKeysEnabled = false;
			SceneSecondary.TouchScreenEnabled = ApplicationSettings.ImplantPlanningDebugMode ? Viewer.TouchScreenEnabled.Enabled : Viewer.TouchScreenEnabled.Disabled;

			ImplantPlanningViewBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(ColorParams.GetColorWPF("ImplantPlanningVisualizationGridColor"));

			// The primary scene is focused last, so it keeps keyboard focus; both scenes are
			// scheduled to redraw.
			SceneSecondary.Focus();
			SceneSecondary.EnforceDrawSoon();
			ScenePrimary.Focus();
			ScenePrimary.EnforceDrawSoon();
			// Initialize GUI
			InitializeGUIAndViewerEvents();
		}

		private void Wpfviewer_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
		{
			// Converts the WPF wheel event into Forms mouse arguments carrying only the wheel
			// delta, with no button, zero clicks and position (0,0).
			MouseEventArgs mouseEventArgs = new MouseEventArgs(Forms.MouseButtons.None, 0, 0, 0, e.Delta);
			SceneSecondary_MouseWheel(sender, mouseEventArgs);
		}

		public void ApplySettings(ImplantPlanningViewSettingsCollection settingsToApply)
		{
			// Null settings, or settings aimed at a different view type, change nothing.
			if (settingsToApply == null || settingsToApply.TargetImplantPlanningViewType != ImplantPlanningViewType)
			{
				return;
			}

			// Each entry is applied only when it holds a value, so a partly filled collection
			// updates just those properties.
			if (settingsToApply.ShowViewIntersectionMarkersSecondary != null)
			{
				ShowViewIntersectionMarkerSecondary = settingsToApply.ShowViewIntersectionMarkersSecondary.Value;
			}

			if (settingsToApply.VisualizationMode != null)
			{
				DicomVisualizationMode = settingsToApply.VisualizationMode.Value;
			}

			if (settingsToApply.ShowCutTexture != null)
			{
				ShowCutTexture = settingsToApply.ShowCutTexture.Value;
			}

			if (settingsToApply.ShowIndicatorFrame != null)
			{
				ShowIndicatorFrame = settingsToApply.ShowIndicatorFrame.Value;
			}

			if (settingsToApply.ApplyCutPlane != null)
			{
				ApplyCutPlane = settingsToApply.ApplyCutPlane.Value;
			}

			if (settingsToApply.InvertCutPlane != null)
			{
				InvertCutPlane = settingsToApply.InvertCutPlane.Value;
			}

			if (settingsToApply.ActivateOrientationPreview != null)
			{
				ActivateOrientationPreview = settingsToApply.ActivateOrientationPreview.Value;
			}

			// The null-coalescing form keeps the current grid setting when none is supplied.
			ShowGrid = settingsToApply.ShowGrid ?? ShowGrid;

			if (settingsToApply.HideAllIndicatorFrames != null)
			{
				HideAllIndicatorFrames = settingsToApply.HideAllIndicatorFrames.Value;
			}

			if (settingsToApply.OpenSpaceRuler != null)
			{
				OpenSpaceRuler = settingsToApply.OpenSpaceRuler.Value;
			}

			if (settingsToApply.ShowInvasivePartAs3DSurface != null)
			{
				ShowInvasivePartAs3DSurface = settingsToApply.ShowInvasivePartAs3DSurface.Value;
			}

			if (settingsToApply.AutomaticPanoramicCurveDetection != null)
			{
				AutomaticPanoramicCurveDetection = settingsToApply.AutomaticPanoramicCurveDetection.Value;
			}

			if (settingsToApply.Flip != null)
			{
				IsFlipped = settingsToApply.Flip.Value;
			}
		}

		public ImplantPlanningViewSettingsCollection ExtractCurrentSettings()
		{
			// HideAllIndicatorFrames, OpenSpaceRuler, ShowInvasivePartAs3DSurface,
			// AutomaticPanoramicCurveDetection and Flip are left null here. Passing the result to
			// ApplySettings therefore leaves those properties as they are.
			return new ImplantPlanningViewSettingsCollection
			{
				TargetImplantPlanningViewType = ImplantPlanningViewType,
				ApplyCutPlane = ApplyCutPlane,
				InvertCutPlane = InvertCutPlane,
				ShowCutTexture = ShowCutTexture,
				ShowIndicatorFrame = ShowIndicatorFrame,
				ShowViewIntersectionMarkersSecondary = ShowViewIntersectionMarkerSecondary,
				VisualizationMode = DicomVisualizationMode,
				ActivateOrientationPreview = ActivateOrientationPreview,
				ShowGrid = ShowGrid
			};
		}

		protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
		{
			// On the first render with a non-zero size, a size-change pass is run once.
			if (_renderedImplantPlanningView == false && this.ActualWidth > 0 && this.ActualHeight > 0)
			{
				_renderedImplantPlanningView = true;
				SecondaryView_SizeChanged(this, null);
			}

			// The draw lock is released after that sizing pass on the first render, then cleared
			// so it is released only once.
			if (m_SuppressDrawLockDuringInitialization != null)
			{
				// the SuppressDrawLockDuringInitialization is used to delay drawing during initialization until the user control has been properly laid out.
				// this is required to properly initialize the secondary view aspect ratio
				m_SuppressDrawLockDuringInitialization.Dispose();
				m_SuppressDrawLockDuringInitialization = null;
			}

			base.OnRender(drawingContext);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			// secondaryView is set to null at the end of this block, so a second Dispose call does
			// nothing.
			if (disposing && secondaryView != null)
			{
				if (_MouseCursorHideLock != null)
				{
					_MouseCursorHideLock.Dispose();
					_MouseCursorHideLock = null;
				}

				// NaN vectors mark the plane as undefined once the view is torn down.
				this.SecondaryCenter = Vec3.NaN;
				this.SecondaryDirectionUp = Vec3.NaN;
				this.SecondaryNormal = Vec3.NaN;
				customRotationWidget.ForEach(widget => widget.Dispose());
				// A panoramic view clears the shared mapped-rectangle dictionary and removes the
				// panorama marker from every opened view. Any other view removes only its own
				// mapped rectangle and unhooks its density handler.
				if (IsPanoramic)
				{
					// clear saved intersection markers
					ImplantPlanningHelper.PanoramaIntersectionMappedRectangles.Clear();
					foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
					{
						if (ipv.ViewIntersectionMarkerPanorama_Secondary != null)
						{
							ipv.ViewIntersectionMarkerPanorama_Secondary.Viewer.RemoveObject(ipv.ViewIntersectionMarkerPanorama_Secondary);
							ipv.ViewIntersectionMarkerPanorama_Secondary = null;
						}
					}

					ImplantPlanningHelper.FocusedImplantChangedEvent -= FocusedImplantChangedHandling;
				}
				else
				{
					if (Jaw != null && Jaw.DicomDataSettings != null)
					{
						Jaw.DicomDataSettings.DensityReferenceChanged -= DicomDataSettings_DensityReferenceChanged;
					}

					if (ImplantPlanningHelper.PanoramaIntersectionMappedRectangles.ContainsKey(this))
					{
						ImplantPlanningHelper.PanoramaIntersectionMappedRectangles[this].Viewer.RemoveObject(ImplantPlanningHelper.PanoramaIntersectionMappedRectangles[this]);
						ImplantPlanningHelper.PanoramaIntersectionMappedRectangles.Remove(this);
					}
				}

				RemoveGUIAndViewerEvents();

				// Primary scene objects and canvas elements are removed only while that scene is
				// still alive.
				if (ScenePrimary != null && ScenePrimary.IsDisposed == false)
				{
					// disable the secondary scene primary cutplane if enabled.
					UpdateCutplaneInScenePrimary();

					// clean up the primary cutting widget
					ScenePrimary.RemoveObject(CutTextureObjectPrimary);
					_cutTextureObjectPrimary = null;

					// clean up image viewer objects we have added
					ScenePrimary.RemoveObject(_viewIntersectionMarkerPanorama_Primary);
					_viewIntersectionMarkerPanorama_Primary = null;

					ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(FrameOrScaleTag); // remove indicator frames from 2D canvas
					ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag((int)CanvasElementTag.ViewIntersectionMarker);
					// Marker lines are cleared for this view type paired with every view type in
					// the collection.
					ImplantPlanningViewTypeCollection.All.ForEach(ipvType =>
					{
						// remove eventually displayed intersection marker lines (associated with the primary scene)
						ImplantPlanningHelper.ClearViewIntersectionMarkerInCanvas(ImplantPlanningHelper.ScenePrimaryCanvas, this.ImplantPlanningViewType, ipvType);
					});
				}

				if (SceneSecondary != null && SceneSecondary.IsDisposed == false)
				{
					SceneSecondary.RemoveObject(_cutTextureObject);
					_cutTextureObject = null;
				}

				// Each primary object is detached from its secondary counterpart before the
				// secondary view is disposed.
				foreach (ViewerObject primaryviewobject in secondaryView.PrimaryViewObjects)
				{
					ViewerObject secobj = GetSecondary(primaryviewobject);
					if (secobj != null)
					{
						primaryviewobject.DeattachViewerObject(secobj);
					}
				}

				DisableContextMenuInSecondaryView = true;
				Jaw.ImplantPlanningData.OnAutomaticPanoramicCurveDetectionChangedEvent -= ImplantPlanningData_OnAutomaticPanoramicCurveDetectionChanged;
				Jaw.ImplantPlanningData.OnSplineCurveStateChangedEvent -= ImplantPlanningData_OnSplineCurveStateChangedEvent;
				// The back-reference is cleared before disposal.
				secondaryView.ImplantPlanningView = null;
				secondaryView.Dispose();
				secondaryView = null;

				if (_secondaryViewControl != null)
				{
					_secondaryViewControl.MyScene = null;
					_secondaryViewControl.ClearMenuItems();
					_secondaryViewControl.Dispose();
					_secondaryViewControl = null;
				}

				if (customViewMarker != null)
				{
					customViewMarker.Dispose();
				}

				if (customViewMarkerSecondary != null)
				{
					customViewMarkerSecondary.Dispose();
				}
			}
		}
	}
}
