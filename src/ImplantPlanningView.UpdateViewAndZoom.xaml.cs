/*
 * Builds and refreshes the secondary cut view of the implant planning control, and maps
 * coordinates between it and the primary scene. InitializeSecondaryView picks the secondary frame
 * (center, normal and up direction) for the kind of view. It then creates the shared cut texture
 * once, rebuilds the panorama intersection markers and calls UpdateView. UpdateView places the cut
 * texture from that frame, zooms the secondary scene and passes the cut-texture transform to
 * intersecting objects and widgets. The movement methods change the center, the spline position or
 * the rotation angle, then call UpdateView again, so UpdateView is the one place where a changed
 * frame reaches the scenes.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelper;
using DentalServices;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.CompilerServices;

using DentalConfig;
using System.Diagnostics;
using System.ComponentModel.Design;
using Padding = System.Windows.Forms.Padding;


namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for ImplantPlanningView.xaml
    /// </summary>
    public partial class ImplantPlanningView : UserControl
    {
        #region PUBLIC METHODS
        /// <summary>
        /// Does nothing without jaw planning data. Only the first matching branch below sets the
        /// frame, so panoramic handling wins over spline or implant dependence. A view whose
        /// implant or spline is missing still creates its cut texture and runs UpdateView.
        /// </summary>
        public void InitializeSecondaryView()
        {
            if (Jaw == null || Jaw.ImplantPlanningData == null) return;
            // The view depends on an implant or a spline curve that is not there, so the frame is
            // set to NaN vectors instead of a stale position.
            if ((IsImplantDependent && ImplantToothPart == null) || (IsSplineDependent && !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable))
            {
                SecondaryDirectionUp = Vec3.NaN;
                SecondaryNormal = Vec3.NaN;
                SecondaryCenter = Vec3.NaN;
                if (IsSplineAttached)
                {
                    // Resetting the offsets means that once the curve becomes available,
                    // RecalculateCutRectangle puts the center exactly on the spline point:
                    // splineCenter + right*0 + top*0.
                    SecondaryCenterHeightDistance = 0;
                    SecondaryCenterDistanceToJawRidge = 0;
                }
                // Without a valid frame, the panoramic DICOM rendering is hidden.
                if (IsPanoramic && DicomObject != null) DicomObject.Visible = false;
            }
            else if (IsPanoramic)
            {
                // In the panorama, the DICOM object itself is shown only in ColorAll mode; the
                // other modes rely on the cut texture.
                if (DicomObject != null) DicomObject.Visible = DicomVisualizationMode == VoxelationObject.VisualizationMode.ColorAll;
                // A finite center is kept, for example the slab offset set by MoveCutRectangle,
                // and the origin is used only when none is defined. Normal Y and up Z are fixed
                // for the panorama.
                if(SecondaryCenter.isNaN_Or_Infinity) SecondaryCenter = Vec3.Zero;
                SecondaryNormal = Vec3.AxisY;
                SecondaryDirectionUp = Vec3.AxisZ;
            }
            else if (IsSplineDependent)
            {
                // Spline views derive their whole frame from the spline point at
                // CutTexturePosition.
                RecalculateCutRectangle();
            }
            else if (IsImplantDependent)
            {
                // Implant views take their frame from the implant focus; the second argument is
                // true only while no zoom is ongoing.
                UpdateImplantFocus(false, !this.zoomingongoing);
            }
            else if (!SecondaryDirectionsDefined)
            {
                // Default axes are applied only while no frame is defined, so a frame set by the
                // user survives a re-initialization. The center is the selected registration
                // object's center in the primary view if one exists, otherwise the DICOM center.
                SecondaryNormal = ImplantPlanningHelper.GetDefaultAxisOfImplantPlanningViewType(this, 2);
                SecondaryCenter = (Jaw.ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject != null &&
					Jaw.ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject.RegistrationObjectInPrimaryView != null) ? 
					Jaw.ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject.RegistrationObjectInPrimaryView.GetCenter() : Jaw.ImplantPlanningData.DicomCenter;
                SecondaryDirectionUp = ImplantPlanningHelper.GetDefaultAxisOfImplantPlanningViewType(this, 1);
            }

            // The cut texture is created only once per view and reused afterwards. Without it
            // and without a DicomObject to create it from, initialization stops here.
            if (_cutTextureObject == null && DicomObject == null) return;
            // Built only on the first call. The 0.5 by 0.5 rectangle is later scaled by
            // CutTextureWidth and CutTextureHeight in UpdateView.
            if (_cutTextureObject == null)
            {
                DicomObject.StippleAlpha = false;
                _cutTextureObject = DicomObject.CreateRectangleMeshWithRenderEffect(0.5f, 0.5f);
                CutTextureObject.SetRenderEffectParameter("opaque_above_background", 1);
                CutTextureObject.SetRenderEffectParameter("gradient_weight", PrimaryDicomObject.SolidHighlightWidth);
                CutTextureObject.Opacity = _initialCutTextureOpacitySecondary;
                CutTextureObject.NameShort = "CutTextureObject_ImplantPlaningView_" + this.ImplantPlanningViewType.ToString();

                // In ColorAll mode the texture cannot be clicked; otherwise it can only be
                // selected by ray.
                CutTextureObject.IsMouseCollider = (DicomVisualizationMode == VoxelationObject.VisualizationMode.ColorAll) ? MouseColliderState.MouseInteractionProhibited : MouseColliderState.RaySelectableOnly;
                // As a view helper, it is kept out of serialization, lighting and the context
                // menu.
                CutTextureObject.SerializationDisabled = true;
                CutTextureObject.IlluminationEnabled = false;
                CutTextureObject.RenderDepthOffset = -0.001;
                CutTextureObject.DontCreateContextMenuEntry = true;
            }

            // Runs on every initialization, not only on creation, so the primary copy and the
            // "mode" parameter follow a changed DicomVisualizationMode even when the texture is
            // reused.
            UpdateCutTextureInScenePrimary();
            CutTextureObject.SetRenderEffectParameter("mode", (int)DicomVisualizationMode);

            // initialize and update view intersection markers, too
            if (_viewIntersectionMarkerPanorama_Primary != null)
            {
                // Both markers are disposed and set to null, so the following call creates them
                // fresh instead of stacking duplicates.
                _viewIntersectionMarkerPanorama_Primary.Dispose();
                _viewIntersectionMarkerPanorama_Primary = null;
            }
            if (_viewIntersectionMarkerPanorama_Secondary != null)
            {
                _viewIntersectionMarkerPanorama_Secondary.Dispose();
                _viewIntersectionMarkerPanorama_Secondary = null;
            }
            InitializeRectanglePatchForPanoramaIntersection();

            // Markers are updated as well, because the frame may have changed in every branch
            // above.
            UpdateView(updatemarkers: true);

            ImplantPlanningHelper.OnImplantPlanningViewInitialized();
        }

        /// <summary>
        /// Returns at once if the scene or cut texture is missing, so it is a no-op before
        /// InitializeSecondaryView has created the texture. The order matters: the frame is applied
        /// first, and everything after it reads CutTextureObject.MatrixToWorld or MatrixFromWorld.
        /// </summary>
        public void UpdateView(bool updatemarkers = true) 
        {
            if (SceneSecondary == null || CutTextureObject == null) return;

            // With an undefined (NaN) frame, the cut-texture placement, scene axes and zoom are
            // skipped. The rest of the method still runs, and the texture is then hidden.
            if (SecondaryDirectionsDefined)
            {
                // update cuttexture
                CutTextureObject.MatrixToWorld = Matrix4.Scaling(new Vec3(CutTextureWidth, CutTextureHeight, 1)) *
					Matrix4.TransformationToCoordinateSystem(SecondaryDirectionRight, SecondaryDirectionUp, SecondaryNormal, SecondaryCenter);
                // The right axis is recomputed as normal × up and normalized, so the scene axes
                // stay orthonormal.
                SceneSecondary.SetViewAxes((SecondaryNormal.Cross(SecondaryDirectionUp)).GetNormalized(), SecondaryDirectionUp, SecondaryNormal);

                // The primary-scene copy follows the same transform, but only outside the panorama
                // and only while it is shown.
                if (!IsPanoramic && ShowCutTexture && CutTextureObjectPrimary != null) CutTextureObjectPrimary.MatrixToWorld = Matrix4.Scaling(new Vec3(CutTextureWidth, CutTextureHeight, 1)) *
					Matrix4.TransformationToCoordinateSystem(SecondaryDirectionRight, SecondaryDirectionUp, SecondaryNormal, SecondaryCenter);

                // update scene zoom
                ZoomSecondaryScene(zoomWithSpacing: true);
                UpdateImplantMouseColliderStates();
            }

            UpdateScale();
            if (updatemarkers) 
            {
                UpdateFrameInPrimaryScene();
                UpdateCustomViewMarkers();
            }

            // Visible only with a defined frame, outside ColorAll mode, and, for spline views,
            // only while the ridge curve exists.
            this.CutTextureObject.Visible = (SecondaryDirectionsDefined && DicomVisualizationMode != VoxelationObject.VisualizationMode.ColorAll && (!IsSplineDependent || Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable));

            this.UpdateCutTextureInScenePrimary();
            this.UpdateCutplaneInScenePrimary();

            this.UpdateCutplanesInSceneSecondary();

            // While the right mouse button is held with a focused implant, the bone level
            // indicator is laid back along the current right direction. Its center and length are
            // kept. Example: start (0,0,0) and end (4,0,0) give d = 2 and c = (2,0,0), so the new
            // ends are c ± right*2.
            if (boneLevelIndicator != null && ImplantPlanningHelper.FocusedImplant != null && System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.Right)
            {
                double d = boneLevelIndicator.Start.distanceTo(boneLevelIndicator.End) / 2;
                Vec3 c = boneLevelIndicator.GetCenter();
                DentalBaseDotNet.LineSegment temp = new DentalBaseDotNet.LineSegment(c - SecondaryDirectionRight.GetNormalized() * d, c + SecondaryDirectionRight.GetNormalized() * d);
                boneLevelIndicator.Start = temp.Start;
                boneLevelIndicator.End = temp.End;
            }

            // A NaN value means no cut indicator position has been set. Otherwise the stored value
            // is assigned again through the property so its setter applies it to the new frame.
            if (IsPanoramic)
            {
                // set panorama cut indicator position if set
                if (!double.IsNaN(_panoramaCutIndicatorPosition))
                {
                    PanoramaCutIndicatorPosition = _panoramaCutIndicatorPosition;
                }

                // update dicom cropping box
                this.UpdateDicomObjectBoundsXRayPanorama();
                // update panorama visibility of red tooth strips
                foreach (ViewerObject viewerObject in SceneSecondary.ViewerObjects)
                {
                    // Only tooth parts whose primary counterpart is a tooth part with a
                    // registration part type are affected. They show only in panoramic cut modes,
                    // and only if the primary object is visible.
                    ToothPart primaryViewerObject = GetPrimary(viewerObject) as ToothPart;
                    ToothPart toothPart = viewerObject as ToothPart;
                    if (primaryViewerObject != null && toothPart != null && ToothPartTypeCollection.RegisterOntoTheseInRegisterDicomProcessor.Contains(toothPart.PartType))
                    {
                        toothPart.Visible = PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode) && primaryViewerObject.Visible;
                    }
                }
            }
            else
            {
                // update view intersection matrices
                if (ViewIntersectionMarkerPanorama_Primary != null)
                {
                    // The markers get the same scaled world-to-cut-texture matrix that objects
                    // receive below.
                    ViewIntersectionMarkerPanorama_Primary.SetRenderEffectParameter("intersector_matrix", CutTextureObject.MatrixFromWorld * Matrix4.Scaling(2));
                }
                if (ViewIntersectionMarkerPanorama_Secondary != null)
                {
                    ViewIntersectionMarkerPanorama_Secondary.SetRenderEffectParameter("intersector_matrix", CutTextureObject.MatrixFromWorld * Matrix4.Scaling(2));
                }

                // update updateImplantDirections
                UpdateImplantDirections();
            }

            // Computed once after the frame is final and shared by every object and widget below.
            Matrix4 sizeDoubledCutTextureIntersectionMatrix = CutTextureObject.MatrixFromWorld * Matrix4.Scaling(2);

            foreach (ViewerObject viewerObject in SceneSecondary.ViewerObjects)
            {
                ToothPart toothPart = viewerObject as ToothPart;
                // Volume meshes update their own intersection rectangle; other objects get the
                // matrix as a shader parameter, and only when drawn in outline mode.
                if (viewerObject.HasVolumeMeshAsObject3D())
                {
                    viewerObject.UpdateIntersectionRectangleOfVolumeMeshObject(sizeDoubledCutTextureIntersectionMatrix);
                } 
                else if (Draw3DObjectInOutliningMode(GetPrimary(viewerObject) as ToothPart))
                {
                    viewerObject.SetRenderEffectParameter("intersector_matrix", sizeDoubledCutTextureIntersectionMatrix);
                }
                // For objects that are not tooth parts, the argument is null.
                UpdateOutlineThickness(toothPart); // This should be applied after the render effect has changed/initialized!
            }

            foreach (var obj in WidgetObjects)
            {
                // The effect is set again on each update, so widgets always draw as intersection
                // lines with the thicker outline.
                obj.SetRenderEffect("IntersectionLine");
                obj.LineThickness = OutlineThicknessBigger;
                obj.SetRenderEffectParameter("intersector_matrix", sizeDoubledCutTextureIntersectionMatrix);
            }

            this.UpdateSecondaryViewOrientationPreview();
            ImplantPlanningHelper.UpdateViewIntersectionMarkers(this);  // for colliding rectangles in inactive views
        }

        /// <summary>
        /// Outside the panorama, clips the primary DICOM object with a plane through
        /// SecondaryCenter whose normal is up × right. The clip slot used depends on the view type.
        /// With the cut plane off, an undefined frame or a missing spline, that slot is reset
        /// instead.
        /// </summary>
        private void UpdateCutplaneInScenePrimary()
        {
            if (this.ScenePrimary == null || this.IsPanoramic || this.PrimaryDicomObject == null) return;
            if (ApplyCutPlane && SecondaryDirectionsDefined && (!IsSplineDependent || Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)) this.PrimaryDicomObject.SetClipPlane(ImplantPlanningHelper.CutPlaneMappingToScenePrimary(this.ImplantPlanningViewType), new CPlane(SecondaryDirectionUp.Cross(SecondaryDirectionRight), SecondaryCenter));
            else this.PrimaryDicomObject.ResetClipPlane(ImplantPlanningHelper.CutPlaneMappingToScenePrimary(this.ImplantPlanningViewType));
        }

        /// <summary>
        /// Same as the overload below with no projection applied.
        /// </summary>
        public Vec3 GetPrimaryCoordinate(Vec3 secondaryCoordinate)
        {
            return GetPrimaryCoordinate(secondaryCoordinate, ProjectionOption.NoProjection);
        }

        /// <summary>
        /// Outside the panorama, both views share coordinates, so the point is returned unchanged.
        /// In the panorama, the point is optionally projected onto a plane and then sent through
        /// the DICOM panorama map. With ChooseDependingOnDicomVisualizationMode, ColorAll projects
        /// onto the middle plane of the DICOM block, and panoramic cut modes project onto the cut
        /// plane.
        /// </summary>
        public Vec3 GetPrimaryCoordinate(Vec3 secondaryCoordinate, ProjectionOption projectionOption)
        {
            if (!IsPanoramic) return secondaryCoordinate;
            if (DicomObject == null) return Vec3.NaN;
            if (projectionOption == ProjectionOption.NoProjection) return DicomObject.ApplyPanoramaMap(secondaryCoordinate);
            if (projectionOption == ProjectionOption.ProjectOntoMiddlePlaneOfDicomBlock || ( projectionOption == ProjectionOption.ChooseDependingOnDicomVisualizationMode && DicomVisualizationMode == VoxelationObject.VisualizationMode.ColorAll))
            {
                CPlane p = new CPlane(SceneSecondary.ViewDirection, DicomObject.GetCenter());
                return DicomObject.ApplyPanoramaMap(p.projectPoint(secondaryCoordinate));
            }
            if (projectionOption == ProjectionOption.ProjectOntoCuttexturePlane || (projectionOption == ProjectionOption.ChooseDependingOnDicomVisualizationMode && PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode)))
            {
                CPlane p = new CPlane(SecondaryNormal, SecondaryCenter);
                return DicomObject.ApplyPanoramaMap(p.projectPoint(secondaryCoordinate));
            }
            // No option matched: a debugger run throws, otherwise NaN is returned.
            if (Debugger.IsAttached) throw new Exception("Error while translating secondary to primary coordinate.");
            return Vec3.NaN;
        }

        /// <summary>
        /// The inverse of the panorama map, with no projection; outside the panorama the point is
        /// returned unchanged.
        /// </summary>
        public Vec3 GetSecondaryCoordinate(Vec3 primaryCoordinate)
        {
            if (!IsPanoramic) return primaryCoordinate;
            if (DicomObject == null) return Vec3.NaN;
            return DicomObject.ApplyInversePanoramaMap(primaryCoordinate);
        }

        /// <summary>
        /// Pixel margins for zooming: 8 on each side across the menu, plus 32 on the menu side.
        /// With a vertical menu, room for the corner title is added. Example: font 12 at DPI scale
        /// 1.5 gives 12*1.5*1.25 = 22.5, truncated to 22. At aspect 0.75 that becomes 16. Top is
        /// then 22, and with the menu on the left, left is 8+32+16 = 56 and right is 8+16 = 24.
        /// </summary>
        private Padding GetZoomSpacingPixels(OBox3 box)
        {
            // spacing for the bounding box is needed because sometimes, the primary direction does not coincide with the direction in which visually more space should be dedicated
            Padding zoomSpacingPixels = new Padding(0);

            // An empty box or a missing scene gives zero padding.
            if (SceneSecondary == null || box.IsEmpty) return zoomSpacingPixels;

            if (SceneSecondary.Width > 0 && SceneSecondary.Height > 0 && _secondaryViewControl != null)
            {
                if (_secondaryViewControl.HorizontalMenu)
                {
                    zoomSpacingPixels.Top += 8;
                    zoomSpacingPixels.Bottom += 8;
                    if (_secondaryViewControl.MenuAtTopOrLeft) zoomSpacingPixels.Top += 32;
                    else zoomSpacingPixels.Bottom += 32;
                }
                else
                {
                    zoomSpacingPixels.Left += 8;
                    zoomSpacingPixels.Right += 8;
                    if (_secondaryViewControl.MenuAtTopOrLeft) zoomSpacingPixels.Left += 32;
                    else zoomSpacingPixels.Right += 32;
                    // TopLeft corner text
                    double dpi = VisualTreeHelper.GetDpi(this).DpiScaleY;
                    double sceneTitleFontSize = (double)Application.Current.Resources["SecondarySceneTitleFontSize"];
                    double aspectCorrection = (double)secondaryView.SceneSecondary.Height / secondaryView.SceneSecondary.Width;
                    int textZoomCorrection = (int)(sceneTitleFontSize * dpi * (1 + (dpi - 1) * 0.5));
                    int textZoomCorrectionAdapted = (int)(textZoomCorrection * aspectCorrection);
                    // Top is assigned, not added to, so the title height replaces any earlier top
                    // margin.
                    zoomSpacingPixels.Top = textZoomCorrection;
                    zoomSpacingPixels.Left += textZoomCorrectionAdapted;
                    zoomSpacingPixels.Right += textZoomCorrectionAdapted;
                }
            }
            return zoomSpacingPixels;
        }

        /// <summary>
        /// Zooms to the cut texture's bounding box.
        /// </summary>
        public void ZoomSecondaryScene(bool zoomWithSpacing = true) => ZoomSecondaryScene(this.CutTextureBoundingBox, zoomWithSpacing);

        public void ZoomSecondaryScene(ViewerObject zoomToThisObject, bool zoomWithSpacing = true)
        {
            if (zoomToThisObject == null || zoomToThisObject.BoundingBoxO.IsEmpty) return;
            ZoomSecondaryScene(zoomToThisObject.BoundingBoxO, zoomWithSpacing);
        }

        /// <summary>
        /// Does nothing while the control has no real size, the render matrix is invalid, the
        /// spline or implant frame source is missing, or either box is empty. Those cases happen
        /// during layout and initialization.
        /// </summary>
        public void ZoomSecondaryScene(OBox3 zoomToThisOBox3, bool zoomWithSpacing = true)
        {
            if (SceneSecondary == null || double.IsNaN(this.ActualWidth) || double.IsNaN(this.ActualHeight) || this.ActualWidth <= 0 || this.ActualHeight <= 0 ||
				SceneSecondary.RenderMatrix.isNaN_Or_Infinity || (IsSplineDependent && !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable) || (IsImplantDependent && ImplantToothPart == null) || 
					DicomObject == null || DicomObject.BoundingBoxO.IsEmpty || zoomToThisOBox3.IsEmpty) return;

            // A flipped view zooms with the negated up axis. With spacing on, the menu and title
            // margins are added to AdditionalAllSidePadding on every side.
            SceneSecondary.ZoomToBox(zoomToThisOBox3,
					SceneSecondary.ViewDirection,
					this.IsFlipped ? -SceneSecondary.ViewAxisUp : SceneSecondary.ViewAxisUp,
					zoomSpacing: zoomWithSpacing ? (GetZoomSpacingPixels(zoomToThisOBox3) + new Padding(AdditionalAllSidePadding)) : new Padding());
            SceneSecondary.EnforceDrawSoon();
        }

        /// <summary>
        /// The focus is moved to the object's center before zooming, so the zoom uses the updated
        /// focus.
        /// </summary>
        public void ZoomAndFocusSecondaryScene(ViewerObject zoomToThisObject, bool zoomWithSpacing = true)
        {
            if (zoomToThisObject == null || zoomToThisObject.BoundingBoxO.IsEmpty) return;
            SetFocusToPosition(zoomToThisObject.GetCenter());
            ZoomSecondaryScene(zoomToThisObject.BoundingBoxO, zoomWithSpacing);
        }

        /// <summary>
        /// Only for view types in DirectionAlignedWithCustom. The center moves along the normal
        /// only if the moved rectangle would still intersect the DICOM box. The applied step is
        /// remembered only when the move happens.
        /// </summary>
        public void MoveCutRectangleOfAlignedView(double translationDistance)
        {
            if (double.IsNaN(translationDistance) || translationDistance == 0 || !ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom.Contains(this.ImplantPlanningViewType)) return;
            if(IsMovementAlongDirectionAllowedForAlignedView(translationDistance))
            {
                this.SecondaryCenter += SecondaryNormal * translationDistance;
                UpdateView();
                _movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith = translationDistance;
            }
        }

        /// <summary>
        /// Moves a copy of the cut texture's box by distance along the normal and tests it against
        /// the DICOM bounding box.
        /// </summary>
        private bool IsMovementAlongDirectionAllowedForAlignedView(double distance)
        {
            if (double.IsNaN(distance) || distance == 0 || !ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom.Contains(this.ImplantPlanningViewType)) return false;
            Matrix4 m = Matrix4.Translation(SecondaryNormal * distance);
            return DicomObject.BoundingBoxO.Intersect(CutTextureObject.BoundingBoxO.GetTransformed(m));
        }


        /// <summary>
        /// Turns a scroll-like intensity into a move suited to each view type. Example for the
        /// panorama: thickness 20 and intensity 10 give a step of 10*20*0.0015 = 0.3 in y, clamped
        /// to ±10. The early returns inside the cases also skip UpdateScrollStepData.
        /// </summary>
        private void MoveCutRectangle(double movementIntensity)
        {
            if (CutTextureObject == null || CutTextureObjectPrimary == null || !SecondaryDirectionsDefined) return;
            switch (this.ImplantPlanningViewType)
            {
                case ImplantPlanningViewType.Top:
                case ImplantPlanningViewType.Side:
                case ImplantPlanningViewType.Front:
                    MoveCutRectangleOfAlignedView(movementIntensity * 0.15);
                    break;
                case ImplantPlanningViewType.SplineCut:
                case ImplantPlanningViewType.SplineTangent:
                    // Spline views move along the curve through the CutTexturePosition property
                    // rather than shifting the center directly.
                    CutTexturePosition += movementIntensity * _splineAttachedCutRectangleMoveFactor;
                    break;
                case ImplantPlanningViewType.Panorama:
                    if (Jaw == null || Jaw.ImplantPlanningData == null) return;
                    Vec3 panoramaCenter = (SecondaryCenter.isNaN_Or_Infinity) ? DicomObject.GetCenter() : SecondaryCenter;
                    panoramaCenter.y = ImplantPlanningHelper.ClampValue(panoramaCenter.y + movementIntensity * Jaw.ImplantPlanningData.PanoramaThickness * 0.0015, -Jaw.ImplantPlanningData.PanoramaThickness * 0.5, Jaw.ImplantPlanningData.PanoramaThickness * 0.5);
                    SecondaryCenter = panoramaCenter;
                    UpdateView();
                    break;
                case ImplantPlanningViewType.ImplantCrossSection:
                case ImplantPlanningViewType.ImplantCrossSection2:
                    if (!SecondaryDirectionsDefined) return;
                    // Rotates by π*intensity*0.003; intensity 10 gives 0.03π, about 5.4 degrees.
                    CutTextureRotationAngle += Math.PI * movementIntensity * 0.003;
                    // synchronize some views if necessary
                    if (SyncImpantCrossViews)
                        foreach (var otherView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            // When syncing is on, the other cross-section type in every open view
                            // gets the same rotation, keeping the two cross sections at a fixed
                            // relative angle.
                            var n = (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection) ? ImplantPlanningViewType.ImplantCrossSection2 : ImplantPlanningViewType.ImplantCrossSection;
                            if (otherView.ImplantPlanningViewType == n)
                            {
                                otherView.CutTextureRotationAngle += Math.PI * movementIntensity * 0.003;
                            }
                        }
                    break;
                case ImplantPlanningViewType.ImplantAxial:
                    if (ImplantToothPart == null || !SecondaryDirectionsDefined) return;
                    SecondaryCenter += SecondaryNormal * movementIntensity * 0.05;
                    UpdateView();
                    break;
                case ImplantPlanningViewType.Custom:
                    SecondaryCenter += SecondaryNormal * movementIntensity * 0.05;
                    UpdateView();
                    // Custom views also move their helper objects to the new center.
                    PositionCustomViewHelperObjects();
                    break;
                default:
                    if (Debugger.IsAttached) throw new Exception("Unknown ImplantPlanningViewType.");
                    break;
            }
            UpdateScrollStepData();
        }

        /// <summary>
        /// Only for spline-attached views. The backing field is written directly with the value
        /// clamped to 0..1 (1.2 becomes 1), then the frame is rebuilt and the view updated.
        /// </summary>
        public void SetCutTexturePosition(double newPosition)
        {
            if (!IsSplineAttached) return;
            _cutTexturePosition = ImplantPlanningHelper.ClampValue(newPosition, 0, 1);
            RecalculateCutRectangle();
            UpdateView();
        }

        /// <summary>
        /// Derives the frame of a spline view from the ridge curve: the point and tangent at
        /// CutTexturePosition, then offsets along right and top.
        /// </summary>
        private void RecalculateCutRectangle()
        {
            if (!IsSplineAttached || !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable) return;
            double antiparallelDirectionsThreshold = 0.999;

            Vec3 curveTangent = Vec3.NaN;
            Vec3 splineCenter = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RenderPointByParameterBetween0And1(CutTexturePosition, true, out curveTangent);
            Vec3 implantPlanningViewDirectionRight = Vec3.NaN;
			// If the tangent is almost parallel to the jaw's top axis (dot magnitude above 0.999),
			// tangent × top would be nearly zero. In that case the front axis is crossed instead,
			// so right stays a usable unit vector.
			if (Math.Abs(Jaw.ImplantPlanningData.JawAxisTop.Dot(curveTangent)) > antiparallelDirectionsThreshold)
				implantPlanningViewDirectionRight = curveTangent.Cross(Jaw.ImplantPlanningData.JawAxisFront).GetNormalized();
			else
                implantPlanningViewDirectionRight = curveTangent.Cross(Jaw.ImplantPlanningData.JawAxisTop).GetNormalized();

            // The center is moved away from the ridge by SecondaryCenterDistanceToJawRidge along
            // right, and by SecondaryCenterHeightDistance along top.
            SecondaryCenter = splineCenter + implantPlanningViewDirectionRight * SecondaryCenterDistanceToJawRidge + Jaw.ImplantPlanningData.JawAxisTop * SecondaryCenterHeightDistance;
            SecondaryDirectionUp = Jaw.ImplantPlanningData.JawAxisTop;
            // SplineCut looks along top × (-right); SplineTangent looks along -right. Both use the
            // jaw's top axis as up.
            SecondaryNormal = (this.ImplantPlanningViewType == ImplantPlanningViewType.SplineCut) ? Jaw.ImplantPlanningData.JawAxisTop.Cross(-implantPlanningViewDirectionRight) : (-implantPlanningViewDirectionRight);

        }


        #endregion
    }
}
