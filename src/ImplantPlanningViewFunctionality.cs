/*
 * Keeps a secondary cut view, a textured rectangle through a DICOM volume, in step with a primary
 * 3D scene. InitializeSecondaryView sets the shared SecondaryCenter, SecondaryNormal and
 * SecondaryDirectionUp for the view type (panoramic, spline attached, implant dependent or
 * default), creates CutTextureObject once, and ends in UpdateView. UpdateView pushes those axes
 * into the cut texture matrices, view axes, clip planes, visibility and intersector matrices, then
 * zooms. MoveCutRectangle turns scroll intensity into a per-type move or rotation of that state
 * and mostly calls UpdateView again. Coordinate mapping between the panoramic secondary space and
 * the primary space, zoom padding, mouse-ray picking and the cursor indicator build on the same
 * state.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalData.Models.Enumerations.Colors;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DentalHelperLib
{
    public partial class ImplantPlanningView : System.Windows.Controls.UserControl
    {
        #region functionality
        /// <summary>
        /// Returns false when there is no part, no cut texture or an empty cut texture box. In
        /// panoramic view with TransparentGrayToneFunctionCut it returns true for any part.
        /// Otherwise visibility is just whether the two oriented bounding boxes overlap.
        /// </summary>
        public bool IsImplantVisibleToUser(ImplantPlanningToothPart part)
        {
            if (part is null || CutTextureObject is null || CutTextureObject.BoundingBoxO.IsEmpty)
            {
                return false;
            }
            if (!IsPanoramic || DicomVisualizationMode != VoxelationObject.VisualizationMode.TransparentGrayToneFunctionCut)
            {
                return CutTextureObject.BoundingBoxO.Intersect(part.BoundingBoxO);
            }
            return true;
        }

        /// <summary>
        /// Returns the first tooth part, in the order castRay lists hits, that is not in the ignore
        /// list and whose hit normal points along the ray. Invalid input, including a zero or
        /// non-finite ray direction, gives null, as does a ray with no such hit.
        /// </summary>
        public ToothPart GetFirstVisibleAndIntersectedToothPartUnderMouseRay(ToothPartTypeCollection ignoreTheseToothPartTypes, Ray mouseRay)
        {
            if (SceneSecondary is null || CutTextureObject is null || ignoreTheseToothPartTypes is null || mouseRay.Origin.isNaN_Or_Infinity || mouseRay.Direction.isZeroVector || mouseRay.Direction.isNaN_Or_Infinity)
            {
                return null;
            }
            // The distance from the ray origin to the cut texture is passed to castRay as the
            // minimum distance, with no upper limit.
            double minDistanceFromCursor = CutTextureObject.distanceTo(mouseRay.Origin);
            double maxDistanceFromCursor = double.MaxValue;
            List<ObjectPartInfo> objectsUnderCursor = SceneSecondary.castRay(mouseRay, false, false, true, minDistanceFromCursor, maxDistanceFromCursor);
            for (int i = 0; i < objectsUnderCursor.Count; i++)
            {
                // Hits on other object types and on ignored part types are skipped, and the loop
                // goes on to the next hit.
                if (objectsUnderCursor[i].ViewerObject is ToothPart clicked && !ignoreTheseToothPartTypes.Contains(clicked.PartType))
                {
                    Vec3 hitnormalGlobal = objectsUnderCursor[i].NormalGlobal;
                    // A hit without a usable normal throws only while a debugger is attached;
                    // otherwise the part is returned without the facing test.
                    if (hitnormalGlobal.isNaN_Or_Infinity || hitnormalGlobal.isZeroVector)
                    {
                        if (System.Diagnostics.Debugger.IsAttached)
                        {
                            throw new System.Exception("No valid normal at intersection point!");
                        }
                        return clicked;
                    }
                    else
                    {
                        hitnormalGlobal = hitnormalGlobal.GetNormalized();
                        // A non-negative dot means the ray leaves the surface at the hit. Example:
                        // normal (0,0,1) with direction (0,0,1) gives 1 and the part is returned;
                        // normal (0,0,-1) gives -1 and the hit is skipped.
                        if (hitnormalGlobal.Dot(mouseRay.Direction.GetNormalized()) >= 0)
                        {
                            return clicked;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Draws the cursor ball in the primary scene at the primary-space point mapped from a
        /// secondary-view coordinate.
        /// </summary>
        private void UpdateCursorIndicatorInScenePrimary(Vec3 secondaryViewCoordinate)
        {
            if(ScenePrimary is null || SceneSecondary is null)
            {
                return;
            }
            // Items with tag 2 are cleared before any early return, so the old ball disappears
            // even when no new one is drawn.
            ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(2);
            // No ball is drawn while a scroll mouse position is stored, when the mapped point is
            // NaN or infinite, when a spline-dependent view has no jaw ridge spline, or when
            // HideCursorIndicator is set.
            if (_lastScrollingMousePosition != System.Drawing.Point.Empty || GetPrimaryCoordinate(secondaryViewCoordinate, ProjectionOption.ChooseDependingOnDicomVisualizationMode).isNaN_Or_Infinity ||
              (IsSplineDependent && !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable) || HideCursorIndicator
                )
            {
                return;
            }
            // The tag is set before AddBall so the new ball carries tag 2 and the next call's
            // ClearAllWithTag(2) removes it.
            ImplantPlanningHelper.ScenePrimaryCanvas.SetTag(2);
            ImplantPlanningHelper.ScenePrimaryCanvas.AddBall(GetPrimaryCoordinate(secondaryViewCoordinate, ProjectionOption.ChooseDependingOnDicomVisualizationMode), 1f, AssignedColor);
            ScenePrimary.EnforceDrawSoon();
        }

        /// <summary>
        /// Runs in two phases: first it chooses the secondary axes and center for the view type,
        /// then it creates or refreshes the cut texture and the panorama intersection markers and
        /// finishes with UpdateView(true).
        /// </summary>
        public void InitializeSecondaryView()
        {
            if (Jaw is null || Jaw.ImplantPlanningData is null)
            {
                return;
            }
            // Because && binds tighter than ||, this reads as (implant dependent and no implant)
            // or (spline dependent and no spline available).
            if (IsImplantDependent && ImplantToothPart is null ||
                (IsSplineDependent && !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable))
            {
                // Missing prerequisites leave the axes and center as NaN. Spline-attached views
                // also reset their height and ridge offsets to 0, and a panoramic DICOM object is
                // hidden.
                SecondaryDirectionUp = Vec3.NaN;
                SecondaryNormal = Vec3.NaN;
                SecondaryCenter = Vec3.NaN;
                if (IsSplineAttached)
                {
                    SecondaryCenterHeightDistance = 0;
                    SecondaryCenterDistanceToJawRidge = 0;
                }
                if (IsPanoramic && DicomObject is not null)
                {
                    DicomObject.Visible = false;
                }
            }
            else
            {
                // Panoramic views use fixed axes, normal +Y and up +Z. An existing finite center
                // is kept so an earlier MoveCutRectangle offset survives, and only a NaN or
                // infinite center becomes the origin.
                if (IsPanoramic)
                {
                    if (DicomObject is not null)
                    {
                        // The panoramic DICOM object is shown only in
                        // TransparentGrayToneFunctionCut mode; UpdateView hides the cut texture in
                        // exactly that mode.
                        DicomObject.Visible = DicomVisualizationMode == VoxelationObject.VisualizationMode.TransparentGrayToneFunctionCut;
                    }
                    if (SecondaryCenter.isNaN_Or_Infinity)
                    {
                        SecondaryCenter = Vec3.Zero;
                    }
                    SecondaryNormal = Vec3.AxisY;
                    SecondaryDirectionUp = Vec3.AxisZ;
                }
                else if (IsSplineDependent)
                {
                    // Spline-dependent views get their center and axes from
                    // RecalculateCutRectangle, and implant-dependent views from
                    // UpdateImplantFocus.
                    RecalculateCutRectangle();
                }
                else if(IsImplantDependent)
                {
                    UpdateImplantFocus(false, !zoomingongoing);
                }
                else if (!SecondaryDirectionsDefined)
                {
                    // Other views get default axes only once, while no directions are defined yet.
                    // The center is the center of the selected registration object in the primary
                    // view when one exists, and the DICOM center otherwise.
                    SecondaryNormal = ImplantPlanningHelper.GetDefaultAxisOfImplantPlanningViewType(this, ImplantPlanningViewTypeAxisOption.Normal);
                    SecondaryCenter = Jaw.ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject is not null && Jaw.ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject.RegistrationObjectInPrimaryView is not null ? Jaw.ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject.RegistrationObjectInPrimaryView.GetCenter() : Jaw.ImplantPlanningData.DicomCenter;
                    SecondaryDirectionUp = ImplantPlanningHelper.GetDefaultAxisOfImplantPlanningViewType(this, ImplantPlanningViewTypeAxisOption.DirectionUp);
                }
            }

            // With neither a cut texture nor a DICOM object there is nothing to build, so the
            // method stops before the refresh steps.
            if (_cutTextureObject is null && DicomObject is null)
            {
                return;
            }
            if (_cutTextureObject is null)
            {
                DicomObject.StippleAlpha = false;
                // The cut texture is built once from DicomObject, and later calls reuse it. Its
                // mouse collider is forced off in TransparentGrayToneFunctionCut mode and forced
                // on in every other mode.
                _cutTextureObject = DicomObject.CreateRectangleMeshWithRenderEffect(0.5f, 0.5f);
                CutTextureObject.SetRenderEffectParameter("opaque_above_background", 1);
                CutTextureObject.SetRenderEffectParameter("gradient_weight", (double)PrimaryDicomObject.SolidHighlightWidth);
                CutTextureObject.Opacity = _initialCutTextureOpacitySecondary;
                CutTextureObject.NameShort = "CutTextureObject_ImplantPlaningView_" + this.ImplantPlanningViewType.ToString();
                CutTextureObject.IsMouseCollider = DicomVisualizationMode == VoxelationObject.VisualizationMode.TransparentGrayToneFunctionCut ? MouseColliderState.FORCEOFF : MouseColliderState.FORCEON;
                CutTextureObject.SerializationDisabled = true;
                CutTextureObject.IlluminationEnabled = false;
                CutTextureObject.RenderDepthOffset = -1e-3;
                CutTextureObject.DontCreateContextMenuEntry = true;
            }
            UpdateCutTextureInScenePrimary();
            // The render effect mode parameter is the integer value of the current visualization
            // mode and is set on every call, so a mode change takes effect on re-initialization.
            CutTextureObject.SetRenderEffectParameter("mode", (int)DicomVisualizationMode);
            // Both panorama intersection markers are disposed and set to null before
            // InitializeRectanglePatchForPanoramaIntersection runs.
            if (_viewIntersectionMarkerPanorama_Primary is not null)
            {
                _viewIntersectionMarkerPanorama_Primary.Dispose();
                _viewIntersectionMarkerPanorama_Primary = null;
            }
            if (_viewIntersectionMarkerPanorama_Secondary is not null)
            {
                _viewIntersectionMarkerPanorama_Secondary.Dispose();
                _viewIntersectionMarkerPanorama_Secondary = null;
            }
            InitializeRectanglePatchForPanoramaIntersection();
            UpdateView(true);
            ImplantPlanningHelper.OnImplantPlanningViewInitialized();
        }

        /// <summary>
        /// Applies the current secondary center and axes to every dependent object. The cut texture
        /// matrix is a width/height scaling combined with the coordinate system made from
        /// SecondaryDirectionRight, SecondaryDirectionUp, SecondaryNormal and SecondaryCenter. When
        /// updatemarkers is false, the primary frame and custom view markers are left unchanged.
        /// </summary>
        public void UpdateView(bool updatemarkers = true)
        {
            if (SceneSecondary is null || CutTextureObject is null)
            {
                return;
            }
            //scale needs to be updated every time, as width changes ( e.g. with respect to ImplantAxial view and underlying seg intensity limit for implant visibility )
            if (SecondaryDirectionsDefined)
            {
                CutTextureObject.MatrixToWorld = Matrix4.Scaling(new Vec3(CutTextureWidth, CutTextureHeight, 1)) * 
                    Matrix4.TransformationToCoordinateSystem(
                            SecondaryDirectionRight,
                            SecondaryDirectionUp,
                            SecondaryNormal,
                            SecondaryCenter
                        );
                // The view's right axis is recomputed as SecondaryNormal × SecondaryDirectionUp
                // and normalized before it is passed with up and normal to SetViewAxes.
                SceneSecondary.SetViewAxes((SecondaryNormal.Cross(SecondaryDirectionUp)).GetNormalized(), SecondaryDirectionUp, SecondaryNormal);
                if (!IsPanoramic && ShowCutTexture && CutTextureObjectPrimary is not null)
                {
                    // In non-panoramic views the primary-scene copy of the cut texture gets the
                    // same matrix, so both scenes show the rectangle in the same place.
                    CutTextureObjectPrimary.MatrixToWorld = Matrix4.Scaling(new Vec3(CutTextureWidth, CutTextureHeight, 1)) *
                    Matrix4.TransformationToCoordinateSystem(
                            SecondaryDirectionRight,
                            SecondaryDirectionUp,
                            SecondaryNormal,
                            SecondaryCenter
                        );
                }
                ZoomSecondaryScene();
            }
            UpdateScale();

            if (updatemarkers)
            {
                UpdateFrameInPrimaryScene();
                UpdateCustomViewMarkers();
            }
            // The cut texture is shown only with defined directions, outside
            // TransparentGrayToneFunctionCut mode, and, for spline-dependent views, only when the
            // jaw ridge spline exists.
            CutTextureObject.Visible = SecondaryDirectionsDefined &&
                 DicomVisualizationMode != VoxelationObject.VisualizationMode.TransparentGrayToneFunctionCut &&
                  ( !IsSplineDependent || Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable);

            UpdateCutTextureInScenePrimary();
            UpdateCutplaneInScenePrimary();
            UpdateCutplanesInSceneSecondary();
            // While the right mouse button is held, the bone level indicator is realigned along
            // SecondaryDirectionRight, keeping its center and length.
            if (boneLevelIndicator is not null && ImplantPlanningHelper.FocusedImplant is not null && System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.Right)
            {
                // Example: start (0,0,0) and end (4,0,0) give a half length of 2 and a center of
                // (2,0,0). The new segment runs from center − 2·right to center + 2·right, so it
                // is still 4 long.
                double lineLength = boneLevelIndicator.Start.distanceTo(boneLevelIndicator.End) * 0.5f;
                Vec3 pillarMidPoint = boneLevelIndicator.GetCenter();
                LineSegment pillarIndicatorSuggestionLine = new LineSegment(pillarMidPoint - SecondaryDirectionRight.GetNormalized() * lineLength, pillarMidPoint + SecondaryDirectionRight.GetNormalized() * lineLength);
                boneLevelIndicator.Start = pillarIndicatorSuggestionLine.Start;
                boneLevelIndicator.End = pillarIndicatorSuggestionLine.End;
            }
            if (IsPanoramic)
            {
                // Assigning the stored value back through the property reruns its setter for the
                // current axes; a NaN stored value is skipped.
                if (!double.IsNaN(_panoramaCutIndicatorPosition))
                {
                    PanoramaCutIndicatorPosition = _panoramaCutIndicatorPosition;
                }
                UpdateDicomObjectBoundsXRayPanorama();
                foreach (ViewerObject viewerobject in SceneSecondary.ViewerObjects)
                {
                    if (GetPrimary(viewerobject) is ToothPart primaryobject && viewerobject is ToothPart viewerobject_tooth)
                    {
                        // Splints, parts that DICOM registration registers onto, and base meshes
                        // for bone-supported guides are shown in the panoramic secondary scene
                        // only in panoramic cut modes and only while their primary counterpart is
                        // visible.
                        if (primaryobject.PartType == ToothPartType.dentalSplint || ToothPartTypeCollection.RegisterOntoTheseInRegisterDicomProcessor.Contains(viewerobject_tooth.PartType) ||
                            ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides.Contains(viewerobject_tooth.PartType))
                        {
                            viewerobject_tooth.Visible = PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode) && primaryobject.Visible;
                        }
                    }
                }
            }
            else
            {
                //intersection of the ray with the cuttexture does not need to be show in panoramic view
                if (ViewIntersectionMarkerPanorama_Primary is not null)
                {
                    // Both non-panoramic intersection markers get the cut texture's inverse matrix
                    // scaled by 2, the same matrix later given to the scene objects.
                    ViewIntersectionMarkerPanorama_Primary.SetRenderEffectParameter(
                        "intersector_matrix", CutTextureObject.MatrixFromWorld *
                        Matrix4.Scaling(2)
                        );
                }
                if (ViewIntersectionMarkerPanorama_Secondary is not null)
                {
                    ViewIntersectionMarkerPanorama_Secondary.SetRenderEffectParameter(
                        "intersector_matrix", CutTextureObject.MatrixFromWorld *
                        Matrix4.Scaling(2)
                        );
                }
                UpdateImplantDirections();
            }
            // One intersector matrix is computed per update and shared, so every outlined object
            // and widget is cut against the same rectangle.
            Matrix4 intersectorMatrix = CutTextureObject.MatrixFromWorld * Matrix4.Scaling(2);
            foreach (ViewerObject viewerobject in SceneSecondary.ViewerObjects)
            {
                ToothPart viewerobject_Tooth = viewerobject as ToothPart;
                if (viewerobject is ImplantPlanningSafetyDistanceObject || viewerobject is AnchorPinSafetyDistanceObject)
                {
                    // Safety distance volumes rebuild their intersection rectangle, while parts
                    // drawn in outlining mode only receive the matrix as a render effect
                    // parameter.
                    viewerobject.UpdateIntersectionRectangleOfVolumeMeshObject(intersectorMatrix);
                }
                else if (Draw3DObjectInOutliningMode(GetPrimary(viewerobject) as ToothPart))
                {
                    viewerobject.SetRenderEffectParameter("intersector_matrix", intersectorMatrix); 
                }
                // Outline thickness is updated for every scene object; for objects that are not
                // tooth parts the argument is null.
                UpdateOutlineThickness(viewerobject_Tooth);
            }


            foreach (ViewerObject widget in WidgetObjects)
            {
                // Widgets are switched to the IntersectionLine effect with the bigger outline
                // thickness on every update, not only once.
                widget.SetRenderEffect("IntersectionLine");
                widget.LineThickness = ImplantPlanningView.OutlineThicknessBigger;
                widget.SetRenderEffectParameter("intersector_matrix", intersectorMatrix);
            }
            UpdateSecondaryViewOrientationPreview();
            ImplantPlanningHelper.UpdateViewIntersectionMarkers(this);
        }

        /// <summary>
        /// In non-panoramic views, clips the primary DICOM object at the secondary cut. The clip
        /// plane passes through SecondaryCenter with normal SecondaryDirectionUp ×
        /// SecondaryDirectionRight. The slot comes from CutPlaneMappingToScenePrimary for this view
        /// type, and that slot is reset whenever ApplyCutPlane is off, the directions are
        /// undefined, or a required spline is missing.
        /// </summary>
        private void UpdateCutplaneInScenePrimary()
        {
            if (ScenePrimary is null || IsPanoramic || PrimaryDicomObject is null)
            {
                return;
            }
            if (ApplyCutPlane && SecondaryDirectionsDefined && (!IsSplineDependent || Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable))
            {
                PrimaryDicomObject.SetClipPlane(
                    ImplantPlanningHelper.CutPlaneMappingToScenePrimary(this.ImplantPlanningViewType),
                    new CPlane(SecondaryDirectionUp.Cross(SecondaryDirectionRight),SecondaryCenter)
                    );
                return;
            }
            PrimaryDicomObject.ResetClipPlane(ImplantPlanningHelper.CutPlaneMappingToScenePrimary(this.ImplantPlanningViewType));
        }

        public Vec3 GetPrimaryCoordinate(Vec3 secondaryCoordinate)
        {
            // Maps the coordinate through the panorama map with no projection.
            return GetPrimaryCoordinate(secondaryCoordinate, ProjectionOption.NoProjection);
        }

        /// <summary>
        /// Outside panoramic view the secondary and primary spaces coincide and the point is
        /// returned unchanged. In panoramic view the point is either mapped directly or first
        /// projected onto a plane and then mapped.
        /// </summary>
        public Vec3 GetPrimaryCoordinate(Vec3 secondaryCoordinate, ProjectionOption projectionOption)
        {
            if(!IsPanoramic)
            {
                return secondaryCoordinate;
            }
            if(DicomObject is null)
            {
                return Vec3.NaN;
            }
            if (projectionOption == ProjectionOption.NoProjection)
            { 
                return DicomObject.ApplyPanoramaMap(secondaryCoordinate); 
            }
            // The middle-plane branch is tested first, so ChooseDependingOnDicomVisualizationMode
            // in TransparentGrayToneFunctionCut projects onto the plane through the DICOM center
            // with the scene's view direction as normal, even if that mode is also a panoramic cut
            // mode.
            if (projectionOption == ProjectionOption.ProjectOntoMiddlePlaneOfDicomBlock || 
                (
                    projectionOption == ProjectionOption.ChooseDependingOnDicomVisualizationMode &&
                        DicomVisualizationMode == VoxelationObject.VisualizationMode.TransparentGrayToneFunctionCut
                ))
            {
                CPlane middlePlaneOfDicomBlock = new CPlane(SceneSecondary.ViewDirection, DicomObject.GetCenter());
                return DicomObject.ApplyPanoramaMap(middlePlaneOfDicomBlock.projectPoint(secondaryCoordinate));
            }
            if (projectionOption == ProjectionOption.ProjectOntoCuttexturePlane ||
                (
                    projectionOption == ProjectionOption.ChooseDependingOnDicomVisualizationMode &&
                        PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode)
                ))
            {
                // In panoramic cut modes the point is projected onto the cut texture plane through
                // SecondaryCenter with normal SecondaryNormal before mapping.
                CPlane cutTexturePlane = new CPlane(SecondaryNormal, SecondaryCenter);
                return DicomObject.ApplyPanoramaMap(cutTexturePlane.projectPoint(secondaryCoordinate));
            }
            // Any remaining option and mode combination throws under a debugger and otherwise
            // returns NaN.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                throw new System.Exception("Error while translating secondary to primary coordinate.");
            }
            return Vec3.NaN;
        }

        public Vec3 GetSecondaryCoordinate(Vec3 primaryCoordinate)
        {
            if (!IsPanoramic)
            {
                return primaryCoordinate;
            }
            if (DicomObject is null)
            {
                return Vec3.NaN;
            }
            // Uses only the inverse panorama map and applies no projection step, whatever
            // projection the forward call used.
            return DicomObject.ApplyInversePanoramaMap(primaryCoordinate);
        }

        /// <summary>
        /// Computes the zoom padding that keeps the view's menu and title clear of the zoomed box.
        /// The box is only checked for emptiness. Zero padding is returned when the scene is
        /// missing, the box is empty, the scene has no size, or there is no view control.
        /// </summary>
        private System.Windows.Forms.Padding GetZoomSpacingPixels(OBox3 box)
        {
            System.Windows.Forms.Padding padding = new System.Windows.Forms.Padding(0);
            if (SceneSecondary is null || box.IsEmpty)
            {
                return padding;
            }
            if (SceneSecondary.Width > 0 && SceneSecondary.Height > 0 && _secondaryViewControl is not null)
            {
                if (_secondaryViewControl.HorizontalMenu)
                {
                    // Horizontal menu: 8 pixels top and bottom, plus 32 on the side where the menu
                    // sits.
                    padding.Top += 8;
                    padding.Bottom += 8;
                    if (_secondaryViewControl.MenuAtTopOrLeft)
                    {
                        padding.Top += 32;
                    }
                    else
                    {
                        padding.Bottom += 32;
                    }
                }
                else
                {
                    // Vertical menu: 8 pixels left and right, plus the scaled click icon size on
                    // the menu side, then room for the title.
                    padding.Left += 8;
                    padding.Right += 8;
                    if (_secondaryViewControl.MenuAtTopOrLeft)
                    {
                        padding.Left += _secondaryViewControl.ScaledClickIconSize;
                    }
                    else
                    {
                        padding.Right += _secondaryViewControl.ScaledClickIconSize;
                    }

                    double rendererheightdpiscaled = secondaryView.SceneSecondary.Height;
                    double rendererwidthdpiscaled = secondaryView.SceneSecondary.Width;
                    DpiScale dpiInfo = VisualTreeHelper.GetDpi(this);
                    double dpiScaleY = dpiInfo.DpiScaleY;
                    double invariantTitleFontSizeInPixel = (double)Application.Current.Resources["SecondarySceneTitleFontSize"];
                    // The DPI growth above 1 is halved, so dpiScaleY 1.5 gives a factor of 1.25
                    // and 2.0 gives 1.5.
                    double additionalSpaceScalingFactor = 1 + (dpiScaleY - 1) * 0.5;

                    // Example: title font 12, dpiScaleY 1.5 gives (int)(12·1.5·1.25) = 22. With a
                    // 600×800 renderer the width term is (int)(22·0.75) = 16.
                    double rendererheightpixel = (int)(invariantTitleFontSizeInPixel * dpiScaleY * additionalSpaceScalingFactor);
                    double renderwidthpixel = (int)(rendererheightpixel * (rendererheightdpiscaled / rendererwidthdpiscaled));

                    // The title height replaces the top padding instead of adding to it, and the
                    // derived width is added to both left and right.
                    padding.Top = (int)rendererheightpixel;

                    padding.Left += (int)renderwidthpixel;
                    padding.Right += (int)renderwidthpixel;
                }
            }
            return padding;
        }

        /// <summary>
        /// zooms the secondary scene to enclose the bounding box of CutTextureObject by calling SceneSecondary.ZoomToBox.
        /// The 'up' direction needs to be transformed accordingly.
        /// </summary>
        public void ZoomSecondaryScene(bool zoomWithSpacing = true)
        {
            ZoomSecondaryScene(CutTextureBoundingBox, zoomWithSpacing);
        }

        /// <summary>
        /// A null object or an empty bounding box leaves the zoom unchanged.
        /// </summary>
        public void ZoomSecondaryScene(ViewerObject zoomToThisObject, bool zoomWithSpacing = true)
        {
            if(zoomToThisObject is null || zoomToThisObject.BoundingBoxO.IsEmpty)
            {
                return;
            }
            ZoomSecondaryScene(zoomToThisObject.BoundingBoxO,zoomWithSpacing);
        }

        /// <summary>
        /// Skips zooming while the control has no valid size, the render matrix is invalid, a
        /// required spline or implant is missing, the DICOM object is absent or empty, or the box
        /// is empty.
        /// </summary>
        public void ZoomSecondaryScene(OBox3 zoomToThisOBox3,bool zoomWithSpacing = true)
        {
            if (SceneSecondary is null|| Double.IsNaN(ActualWidth) || ActualWidth <= 0 || Double.IsNaN(ActualHeight) || ActualHeight <= 0 || SceneSecondary.RenderMatrix.isNaN_Or_Infinity
              || (IsSplineDependent && !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable) ||
                ( IsImplantDependent&& ImplantToothPart is null) || DicomObject is null || DicomObject.BoundingBoxO.IsEmpty || zoomToThisOBox3.IsEmpty
                )
            {
                return;
            }
            // The up axis is negated when IsFlipped is set. With spacing, the menu padding is
            // added side by side to a uniform AdditionalAllSidePadding; without spacing the
            // padding is zero.
            SceneSecondary.ZoomToBox(zoomToThisOBox3,SceneSecondary.ViewDirection, IsFlipped? -SceneSecondary.ViewAxisUp : SceneSecondary.ViewAxisUp, zoomWithSpacing? GetZoomSpacingPixels(zoomToThisOBox3) + new System.Windows.Forms.Padding(AdditionalAllSidePadding) : new System.Windows.Forms.Padding(0)); 
            SceneSecondary.EnforceDrawSoon();
        }

        public void ZoomAndFocusSecondaryScene(ViewerObject zoomToThisObject, bool zoomWithSpacing = true)
        {
            if (zoomToThisObject is null || zoomToThisObject.BoundingBoxO.IsEmpty)
            {
                return;
            }
            // The focus is set to the object center before zooming to its box.
            SetFocusToPosition(zoomToThisObject.GetCenter());
            ZoomSecondaryScene(zoomToThisObject.BoundingBoxO, zoomWithSpacing);
        }

        /// <summary>
        /// Only view types in DirectionAlignedWithCustom move, and a NaN or zero distance does
        /// nothing. The center shifts along SecondaryNormal only when
        /// IsMovementAlongDirectionAllowedForAlignedView accepts the step, and only an accepted
        /// step is stored as the last movement intensity.
        /// </summary>
        public void MoveCutRectangleOfAlignedView(double translationDistance)
        {
            if (double.IsNaN(translationDistance) || translationDistance == 0 || !ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom.Contains(this.ImplantPlanningViewType))
            {
                return;
            }
            if (IsMovementAlongDirectionAllowedForAlignedView(translationDistance))
            {
                SecondaryCenter = SecondaryCenter + SecondaryNormal * translationDistance;
                UpdateView(true);
                _movementIntensityLastTimeCutRectangleOfAlignedViewMovedWith = translationDistance;
            }
        }

        /// <summary>
        /// A step is allowed when the cut texture box, translated by distance·SecondaryNormal,
        /// still intersects the DICOM box, so a step that would take the cut fully outside the
        /// volume is refused.
        /// </summary>
        private bool IsMovementAlongDirectionAllowedForAlignedView(double distance)
        {
            if (double.IsNaN(distance) || distance == 0 || !ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom.Contains(this.ImplantPlanningViewType))
            {
                return false;
            }
            Matrix4 newTransform = Matrix4.Translation(SecondaryNormal * distance);
            OBox3 dicomboxOrg = DicomObject.BoundingBoxO;
            return dicomboxOrg.Intersect(CutTextureObject.BoundingBoxO.GetTransformed(newTransform));
        }


        /// <summary>
        /// Converts a scroll intensity into a move of the cut rectangle, with a scale and kind of
        /// motion chosen by view type. Early returns skip UpdateScrollStepData; breaks reach it.
        /// </summary>
        private void MoveCutRectangle(double movementIntensity)
        {
            if (CutTextureObject is null || CutTextureObjectPrimary is null ||
                !SecondaryDirectionsDefined)
            {
                return;
            }
            switch (this.ImplantPlanningViewType)
            {
                case ImplantPlanningViewType.Top:
                case ImplantPlanningViewType.Side:
                case ImplantPlanningViewType.Front:
                    // Aligned views move 0.15 units per unit of intensity; for example, intensity
                    // 10 asks for a shift of 1.5 along the normal.
                    MoveCutRectangleOfAlignedView(movementIntensity * 0.15);
                    break;
                case ImplantPlanningViewType.SplineCut:
                case ImplantPlanningViewType.SplineTangent:
                    // Spline views move along the spline parameter by intensity times
                    // _splineAttachedCutRectangleMoveFactor.
                    CutTexturePosition = CutTexturePosition + movementIntensity * _splineAttachedCutRectangleMoveFactor;
                    break;
                case ImplantPlanningViewType.Panorama:
                    if (Jaw is null || Jaw.ImplantPlanningData is null)
                    {
                        return;
                    }
                    Vec3 position = SecondaryCenter.isNaN_Or_Infinity ? DicomObject.GetCenter() : SecondaryCenter;
                    // The panorama moves along y by intensity·thickness·0.0015, clamped to
                    // ±thickness/2. Example: thickness 20 and intensity 100 give a step of 3,
                    // within [-10,10].
                    position.y = ImplantPlanningHelper.ClampValue(position.y + movementIntensity * Jaw.ImplantPlanningData.PanoramaThickness * 0.0015, -Jaw.ImplantPlanningData.PanoramaThickness * 0.5, Jaw.ImplantPlanningData.PanoramaThickness * 0.5);
                    SecondaryCenter = position;
                    UpdateView(true);
                    break;
                case ImplantPlanningViewType.ImplantCrossSection:
                case ImplantPlanningViewType.ImplantCrossSection2:
                    if (!SecondaryDirectionsDefined)
                    {
                        return;
                    }
                    // Each unit of intensity rotates by 0.003π, so intensity 100 turns the cross
                    // section by 0.3π, about 54 degrees.
                    CutTextureRotationAngle += Math.PI * movementIntensity * 3e-3;
                    // With syncing on, each opened view of the other cross-section type receives
                    // the same angle increment.
                    if (SyncImpantCrossViews)
                    {
                        foreach (ImplantPlanningView imp_view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            ImplantPlanningViewType imp_ciew_type_other = (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection) ? ImplantPlanningViewType.ImplantCrossSection2 : ImplantPlanningViewType.ImplantCrossSection;
                            if (imp_view.ImplantPlanningViewType == imp_ciew_type_other)
                            {
                                imp_view.CutTextureRotationAngle += Math.PI * movementIntensity * 3e-3;
                            }
                        }
                    }
                    break;
                case ImplantPlanningViewType.ImplantAxial:
                    if (ImplantToothPart is null || !SecondaryDirectionsDefined)
                    {
                        return;
                    }
                    // Implant axial views slide along their normal by 0.05 per unit of intensity.
                    SecondaryCenter = SecondaryCenter + SecondaryNormal * movementIntensity * 0.05;
                    UpdateView(true);
                    break;
                case ImplantPlanningViewType.Custom:
                    // With reference directions, the normal is rebuilt from initialNormalCustom
                    // rotated about the up axis by the accumulated angle. Each step therefore sets
                    // an absolute rotation rather than rotating the previous normal again. Without
                    // them the custom view slides along its normal.
                    if (Jaw.ImplantPlanningData is not null && Jaw.ImplantPlanningData.ReferenceDirectionObjects is not null && Jaw.ImplantPlanningData.ReferenceDirectionObjects.Count > 0)
                    {
                        CutTextureRotationAngle = CutTextureRotationAngle + Math.PI * movementIntensity * 3e-3;
                        SecondaryNormal = Matrix4.Rotation(SecondaryDirectionUp, CutTextureRotationAngle, SecondaryCenter).MultDirMatrix(initialNormalCustom);
                    }
                    else
                    {
                        SecondaryCenter = SecondaryCenter + SecondaryNormal * movementIntensity * 0.05;
                    }
                    UpdateView(true);
                    PositionCustomViewHelperObjects();
                    break;
                default:
                    // An unhandled view type throws only under a debugger and otherwise falls
                    // through to UpdateScrollStepData without moving anything.
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        throw new System.Exception("Unknown ImplantPlanningViewType.");
                    }
                    break;
            }
            UpdateScrollStepData();
        }

        /// <summary>
        /// Only spline-attached views accept a position. The value is clamped to [0,1] into the
        /// backing field, so 1.3 becomes 1 and -0.2 becomes 0, before the rectangle is recomputed
        /// and redrawn.
        /// </summary>
        public void SetCutTexturePosition(double newPosition)
        {
            if(!IsSplineAttached)
            {
                return;
            }
            _cutTexturePosition = ImplantPlanningHelper.ClampValue(newPosition, 0, 1);
            RecalculateCutRectangle();
            UpdateView(true);
        }
        
        /// <summary>
        /// Places a spline-attached cut at the jaw ridge spline point for CutTexturePosition,
        /// offset outward by SecondaryCenterDistanceToJawRidge and upward by
        /// SecondaryCenterHeightDistance along JawAxisTop. Up is always JawAxisTop.
        /// </summary>
        private void RecalculateCutRectangle()
        {
            if (!IsSplineAttached || !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
            {
                return;
            }
            const double cutTangentVerticalityThreshold = 0.999;
            Vec3 tangent = Vec3.NaN;
            Vec3 curvePointPosition = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RenderPointByParameterBetween0And1(CutTexturePosition, true, out tangent);
            Vec3 perpendicularCutTangent = Vec3.NaN;
            // When the tangent is within the threshold of the top axis (about 2.6 degrees for unit
            // vectors), their cross product would be nearly zero, so the front axis is crossed
            // with the tangent instead.
            if (Math.Abs(Jaw.ImplantPlanningData.JawAxisTop.Dot(tangent)) > cutTangentVerticalityThreshold)
            {
                perpendicularCutTangent = tangent.Cross(Jaw.ImplantPlanningData.JawAxisFront).GetNormalized();
            }
            else
            {
                perpendicularCutTangent = tangent.Cross(Jaw.ImplantPlanningData.JawAxisTop).GetNormalized();
            }
            SecondaryCenter = curvePointPosition + GetOutsideDirectionForSplineAttachedView(tangent) * SecondaryCenterDistanceToJawRidge + Jaw.ImplantPlanningData.JawAxisTop * SecondaryCenterHeightDistance;
            SecondaryDirectionUp = Jaw.ImplantPlanningData.JawAxisTop;
            // SplineCut views get a normal of JawAxisTop × (−perpendicular); SplineTangent views
            // use −perpendicular directly.
            SecondaryNormal = this.ImplantPlanningViewType == ImplantPlanningViewType.SplineCut ? Jaw.ImplantPlanningData.JawAxisTop.Cross(-perpendicularCutTangent) : -perpendicularCutTangent;
        }

        /// <summary>
        /// Returns the unit direction used for the ridge offset: for SplineCut views the tangent
        /// crossed with the jaw's top axis, for other views the tangent itself.
        /// </summary>
        private Vec3 GetOutsideDirectionForSplineAttachedView(Vec3 tangent)
        {
            Vec3 normalizedTangent = tangent;
            if (this.ImplantPlanningViewType == ImplantPlanningViewType.SplineCut)
            {
                normalizedTangent = tangent.Cross(Jaw.ImplantPlanningData.JawAxisTop);
            }
            return normalizedTangent.GetNormalized();
        }
        #endregion
    }
}
