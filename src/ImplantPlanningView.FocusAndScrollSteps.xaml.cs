/*
 * Positions the secondary slice view of an implant planning control and keeps the primary scene's
 * cut texture, frame and clip planes in step with it. Focus changes come from an implant, a point
 * on the jaw ridge spline, a box around the panorama or a raw position; each path sets
 * SecondaryCenter, SecondaryNormal and SecondaryDirectionUp and then redraws through UpdateView.
 * For panoramic views CalculateStepData fills the shared fields _hSteps, _vSteps, _hStep, _vStep
 * and _stepOrigin, and it must run before MapPanoramaGridPoint, which both the cut texture mesh
 * and the indicator grid use. Scrolling along the spline turns a step count into a curve parameter
 * offset through _splineAttachedCutRectangleMoveFactor. BackScrollSteps records forward steps so a
 * backward scroll can replay them. Temporary panorama mode saves cut texture visibility and
 * visualization mode on entry and restores them on exit.
 */
using System;
using System.Linq;
using DentalData;
using DentalBaseDotNet;
using System.Windows;
using System.Windows.Controls;
using DentalData.ImplantPlanning;

using System.Diagnostics;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for ImplantPlanningView.xaml
    /// </summary>
    public partial class ImplantPlanningView : UserControl
    {
        // *** lots of set / update methods

        public void UpdateImplantFocus(bool updateDirectionsOnly = false, bool refocusCenter = false)
        {
            // Nothing happens, not even a redraw, for views that are not implant dependent, for an
            // implant part that exists but is not yet added to the viewer, or when there is no
            // jaw.
            if (!IsImplantDependent || (ImplantToothPart != null && !ImplantToothPart.IsAddedToViewer) || Jaw == null) { return; }

            // Without an implant all three directions become NaN, and the view is still redrawn
            // below.
            if (ImplantToothPart == null)
            {
                SecondaryCenter = Vec3.NaN; 
                SecondaryDirectionUp = Vec3.NaN; 
                SecondaryNormal = Vec3.NaN;
            }
            else 
            {
                // The center moves to the implant only on request or when it is unset, so at other
                // times a center the user has moved is kept.
                if (refocusCenter || SecondaryCenter.isNaN)
                {
                    // set to implant position
                    double distanceOffset = ((ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection) || (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)) ? 0 : _ImplantAxialSignedDistanceOfSecondaryCenter;
                    // Cross-section views sit on the implant center. The axial view is shifted
                    // along the occlusal axis: a signed distance of 3 puts the center 3 units
                    // along ImplantAxisOcclusal from the implant center.
                    SecondaryCenter = ImplantToothPart.GetCenter() + ImplantAxisOcclusal * distanceOffset;
                }

                if (AlignImplantDependentViewToImplant)
                {
                    // For a full update, directions that are already set are left alone, and this
                    // return also skips UpdateView.
                    if (!updateDirectionsOnly && (!SecondaryDirectionUp.isNaN || !SecondaryNormal.isNaN)) { return; }

                    // Tooth numbers above 30 give +1 and all others -1 (36 gives 1, 21 gives -1).
                    // The sign is applied to the up direction and the normal.
                    double flip = ImplantToothPart.Tooth.ToothNumber > 30 ? 1 : -1;
                    switch (ImplantPlanningViewType)
                    {
                        case ImplantPlanningViewType.ImplantCrossSection:
                            SecondaryDirectionUp = ImplantAxisOcclusal * flip;
                            
                            // For anchor pins the normal is perpendicular to the implant axis and
                            // the jaw top axis. It is rotated about the up direction by
                            // CutTextureRotationAngle only when freeforming is allowed or no
                            // focusable teeth list exists. SecondaryDirectionRight is read after
                            // both the normal and the first up value have been assigned.
                            if (ImplantToothPart is AnchorPin) 
                            {
                                SecondaryNormal = (ImplantToothPart.FreeformingAllowed || ImplantPlanningHelper.TeethThatMayBeFocused == null) ?
                                    Matrix4.Rotation(SecondaryDirectionUp, CutTextureRotationAngle, ImplantToothPart.GetCenter()).MultDirMatrix(ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop))
                                    : ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop);
                                SecondaryDirectionUp = SecondaryDirectionRight * flip;
                            }
                            else
                            {
                                // posOffset is the vector from the current center to the implant
                                // center. Adding it snaps the center onto the implant, and the
                                // offset is reused below.
                                Vec3 posOffset = ImplantToothPart.GetCenter() - SecondaryCenter;
                                Vec3 normalOld = SecondaryNormal;
                                SecondaryCenter += posOffset;
                                // The normal is the mesial axis turned about the signed implant
                                // axis by CutTextureRotationAngle, so the cut plane contains the
                                // implant axis.
                                SecondaryNormal = Matrix4.Rotation(ImplantAxisOcclusal * flip, CutTextureRotationAngle, ImplantToothPart.GetCenter()).MultDirMatrix(ImplantAxisMesial);
                                // Rotating the old center offset from the previous normal onto the
                                // new one keeps the view center at the same place relative to the
                                // implant as the cut turns about its axis. Subtracting it after
                                // snapping to the implant center leaves that offset in place.
                                // Without a previous normal the center stays on the implant center.
                                if (!normalOld.isNaN_Or_Infinity)
                                {
                                    Vec3 offsetTransformed = Matrix4.Rotation(normalOld, SecondaryNormal, ImplantToothPart.GetCenter()).MultDirMatrix(posOffset);
                                    SecondaryCenter -= offsetTransformed;
                                }
                            }
                            break;
                        // Same as the first cross section, except that the normal is turned a
                        // quarter turn about the implant axis.
                        case ImplantPlanningViewType.ImplantCrossSection2:
                            SecondaryDirectionUp = ImplantAxisOcclusal * flip;

                            if (ImplantToothPart is AnchorPin)
                            {
                                // For a unit implant axis a, a×(a×b) equals a(a·b)−b, so this
                                // normal is the negated part of JawAxisTop that is perpendicular
                                // to the implant axis.
                                SecondaryNormal = (ImplantToothPart.FreeformingAllowed || ImplantPlanningHelper.TeethThatMayBeFocused == null) ?
                                    Matrix4.Rotation(SecondaryDirectionUp, CutTextureRotationAngle, ImplantToothPart.GetCenter()).MultDirMatrix(ImplantAxisOcclusal.Cross(ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop)))
                                    : ImplantAxisOcclusal.Cross(ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop));
                                SecondaryDirectionUp = SecondaryDirectionRight * flip;
                            }
                            else
                            {
                                Vec3 posOffset = ImplantToothPart.GetCenter() - SecondaryCenter;
                                Vec3 normalOld = SecondaryNormal;
                                SecondaryCenter += posOffset;
                                // occlusal × mesial is perpendicular to both axes, so this cut is
                                // turned against the first cross section, which uses the mesial
                                // axis itself.
                                SecondaryNormal = Matrix4.Rotation(ImplantAxisOcclusal * flip, CutTextureRotationAngle, ImplantToothPart.GetCenter()).MultDirMatrix(ImplantAxisOcclusal.Cross(ImplantAxisMesial));
                                // Keeps the earlier offset from the implant center, using the same
                                // rotation as in the first cross section.
                                if (!normalOld.isNaN_Or_Infinity)
                                {
                                    Vec3 offsetTransformed = Matrix4.Rotation(normalOld, SecondaryNormal, ImplantToothPart.GetCenter()).MultDirMatrix(posOffset);
                                    SecondaryCenter -= offsetTransformed;
                                }
                            }
                            break;
                        case ImplantPlanningViewType.ImplantAxial:
                            // Subtracting JawAxisFront's component along the implant axis leaves
                            // the part of the front axis that lies in the axial plane, for a unit
                            // implant axis.
                            Vec3 axialAxisUp = Jaw.ImplantPlanningData.JawAxisFront - ImplantAxisOcclusal * (Jaw.ImplantPlanningData.JawAxisFront.Dot(ImplantAxisOcclusal));
                            // If the front axis runs almost along the implant axis the remainder
                            // is near zero, so JawAxisTop is used as the up direction instead.
                            if (axialAxisUp.isNaN_Or_Infinity || (axialAxisUp.SquareLength < _epsilon)) { axialAxisUp = Jaw.ImplantPlanningData.JawAxisTop; }
                            else { axialAxisUp.GetNormalized(); }
                            SecondaryDirectionUp = axialAxisUp;
                            // The axial view looks along the implant axis, against it when flip is
                            // +1.
                            SecondaryNormal = -ImplantAxisOcclusal * flip;
                            break;
                        default:
                            // An unknown view type throws only with a debugger attached. Otherwise
                            // the directions stay as they were and the view is still redrawn.
                            if (Debugger.IsAttached) { throw new Exception("Unknown implant dependent implant planning view type when updating implant focus."); }
                            break;
                    }
                }
                else
                {
                    // When not aligned to the implant, jaw axes are used. Cross sections get
                    // JawAxisTop as up, and the axial view gets JawAxisFront.
                    SecondaryDirectionUp = ((ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection) || (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)) ? Jaw.ImplantPlanningData.JawAxisTop : Jaw.ImplantPlanningData.JawAxisFront;
                    // This reads the up direction assigned just above. For cross sections the
                    // front axis is turned about it by CutTextureRotationAngle around the current
                    // center; the axial view looks down -JawAxisTop.
                    SecondaryNormal = ((ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection) || (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)) ? Matrix4.Rotation(SecondaryDirectionUp, CutTextureRotationAngle, SecondaryCenter).MultDirMatrix(Jaw.ImplantPlanningData.JawAxisFront) : -Jaw.ImplantPlanningData.JawAxisTop;
                }
            }

            UpdateView(true);
        }


        /// <summary>
        /// Expresses a desired center in spline-view terms. It finds the nearest render point on
        /// the ridge curve, estimates the tangent there and projects the desired point into the
        /// plane through that curve point with the tangent as normal. From this it stores a signed
        /// ridge distance (SplineCut only), a height along JawAxisTop and CutTexturePosition as a
        /// curve parameter from 0 to 1. It does not assign SecondaryCenter itself.
        /// </summary>
        public void SetSecondaryCenterInSplineAttachedViewAndUpdateSpecificViewValues(Vec3 newDesiredSecondaryCenter)
        {

            if (IsSplineAttached && Jaw != null && Jaw.ImplantPlanningData != null && Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
            {

                // These -1 values are only placeholders. GetNearestRenderPoint fills both by ref,
                // and the tangent and parameter lookups below need them.
                int cpNumber = -1; int cpHalfRenderIndex = -1;
                Vec3 newSecondaryCenterOnCurve = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(newDesiredSecondaryCenter, ref cpNumber, ref cpHalfRenderIndex);
                Vec3 descendingCurveTangentOnNewSecondaryCenter = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(cpNumber, cpHalfRenderIndex);
                Vec3 newSecondaryCenterInPlaneAlignedToJawNormal = new CPlane(descendingCurveTangentOnNewSecondaryCenter, newSecondaryCenterOnCurve).projectPoint(newDesiredSecondaryCenter);

                if (ImplantPlanningViewType == global::DentalHelperLib.ImplantPlanningViewType.SplineCut)
                {
                    // The ridge normal is tangent × JawAxisTop. The distance is how far the
                    // projected point lies from the curve point along it: if it lies 2 units out
                    // along that normal, the value is 2.
                    Vec3 jawRidgeNormalToNewSecondaryCenter = descendingCurveTangentOnNewSecondaryCenter.Cross(Jaw.ImplantPlanningData.JawAxisTop).GetNormalized();
                    SecondaryCenterDistanceToJawRidge = newSecondaryCenterInPlaneAlignedToJawNormal.Dot(jawRidgeNormalToNewSecondaryCenter) - newSecondaryCenterOnCurve.Dot(jawRidgeNormalToNewSecondaryCenter);
                }

                // The height is the same difference taken along JawAxisTop.
                // CalculateMinimumScrollStepSize uses both stored values to rebuild centers at
                // other curve positions.
                SecondaryCenterHeightDistance = newSecondaryCenterInPlaneAlignedToJawNormal.Dot(Jaw.ImplantPlanningData.JawAxisTop) - newSecondaryCenterOnCurve.Dot(Jaw.ImplantPlanningData.JawAxisTop);
                CutTexturePosition = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetPointParameterBetween0And1(cpNumber, cpHalfRenderIndex);
            }
            else if (Debugger.IsAttached)
            {
                // Throws only under a debugger. Otherwise the call leaves every value unchanged.
                throw new Exception("Do not try to update spline attached view specific values in not spline attached views or when panoramic curve is not available.");
            }
        }

        public void SetFocusToPosition(Vec3 newPosition)
        {
            // Ignored without a secondary scene, for a NaN or infinite position, or while setting
            // focus is not allowed.
            if (SceneSecondary == null || newPosition.isNaN_Or_Infinity || !IsSettingFocusAllowed) { return; }

            switch (ImplantPlanningViewType)
            {
                case ImplantPlanningViewType.Side:
                case ImplantPlanningViewType.Front:
                    SecondaryCenter = newPosition;
                    break;
                case ImplantPlanningViewType.Top:
                    SecondaryCenter = newPosition;

                    // *** Special code for top view + using hints from spline curve
                    if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                    {
                        // The top view also moves the cut plane and spline curve to the new
                        // center's z value.
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.MoveCutPlaneAndSplineCurveToZPosition(SecondaryCenter.z);
                    }
                    break;
                case ImplantPlanningViewType.ImplantCrossSection:
                case ImplantPlanningViewType.ImplantAxial:
                case ImplantPlanningViewType.ImplantCrossSection2:
                    // Implant views snap to the nearest point of the cut texture object, so the
                    // center stays on the displayed cut.
                    SecondaryCenter = CutTextureObject.findNearestPoint(newPosition).LocationGlobal;

                    break;
                case ImplantPlanningViewType.SplineCut:
                case ImplantPlanningViewType.SplineTangent:
                    // Spline views do not set SecondaryCenter here. They only update the ridge
                    // distance, height and CutTexturePosition.
                    SetSecondaryCenterInSplineAttachedViewAndUpdateSpecificViewValues(newPosition);
                    break;
                case ImplantPlanningViewType.Panorama:
                    // This return also skips clearing the back steps and the redraw at the end of
                    // the method.
                    if (Jaw == null || Jaw.ImplantPlanningData == null || !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable || double.IsNaN(PanoramaLength) || double.IsNaN(PanoramaHeight)) { return; }

                    // The box is centered on the origin of secondary coordinates. With length 80,
                    // thickness 10 and height 40 it spans x from -40 to 40, y from -5 to 5 and z
                    // from -20 to 20.
                    ABox3 panoramaBox = new ABox3(new Vec3(-PanoramaLength * 0.5, -Jaw.ImplantPlanningData.PanoramaThickness * 0.5, -PanoramaHeight * 0.5), new Vec3(PanoramaLength * 0.5, Jaw.ImplantPlanningData.PanoramaThickness * 0.5, PanoramaHeight * 0.5));
                    // The position is converted to secondary coordinates and pulled onto the box,
                    // so the panorama center cannot leave the panorama.
                    Vec3 newSecondaryCenter = panoramaBox.GetNearestPoint(GetSecondaryCoordinate(newPosition), false);

                    // An invalid result keeps the old center.
                    if (!newSecondaryCenter.isNaN_Or_Infinity) { SecondaryCenter = newSecondaryCenter; }

                    break;
                case ImplantPlanningViewType.Custom:
                    SecondaryCenter = newPosition;
                    PositionCustomViewHelperObjects();
                    break;
                default:
                    if (Debugger.IsAttached) { throw new Exception("Not supported ImplantPlanningViewType."); }
                    break;
            }

            // After a jump, a later backward scroll works out its step afresh instead of popping a
            // step recorded before the jump. Subscribers then get a new step size, and the view is
            // redrawn.
            BackScrollSteps.Clear();
            UpdateScrollStepData();
            UpdateView(true);
        }

        /// <summary>
        /// Fills the grid fields used by MapPanoramaGridPoint. _hSteps columns span width along X
        /// and _vSteps rows span CutTextureHeight along Z, starting at _stepOrigin.
        /// </summary>
        private void CalculateStepData(bool forGrid)
        {
            double gridStepSize = 5; //5mm in focused view

            double fullWidth = CutTextureWidth;
            double width = fullWidth;

            // When the texture is wider than PanoramaLength times the factor and the center is off
            // x=0, the width shrinks by |x|. With width 100 and x=-10, fullWidth is 80 and width
            // 90; with x=10, fullWidth stays 100 and width is 90.
            if (CutTextureWidth > (PanoramaLength * _initialCutTextureOpacitySecondary) && SecondaryCenter.x != 0)
            {
                // the cutTexture widths should be dynamically adjusted to be touching the jaw bone at both sides.
                fullWidth = CutTextureWidth + (SecondaryCenter.x < 0 ? SecondaryCenter.x * 2 : 0);
                width = CutTextureWidth - Math.Abs(SecondaryCenter.x);
            }


            // The column count is twice width/5, rounded down, then raised to an even number of at
            // least 2. Width 90 gives 36, width 47 gives 18, and width 4 gives 1, which becomes 2.
            _hSteps = (int)Math.Floor(2 * width / gridStepSize);
            if (_hSteps % 2 == 1)
            {
                _hSteps++;
            }
            if (_hSteps < 2) { _hSteps = 2; }
            
            // The grid gets one row per 5 units of height. Otherwise a single row gives only the
            // top and bottom lines, and the count is never below 1.
            _vSteps = forGrid ? (int)Math.Floor(CutTextureHeight / gridStepSize) : 1; // secondary view: only use outer boundary panorama lines as grid
            if (_vSteps < 1) { _vSteps = 1; }

            Vec3 orthogonalWidth = Vec3.AxisX * width;  // vec shortened appropriately by factor _hSteps
            Vec3 orthogonalHeight = Vec3.AxisZ * CutTextureHeight; // vec shortened appropriately by factor _vSteps

            // Because the column count uses twice the width, each column is about 2.5 units wide:
            // width 90 over 36 steps gives 2.5.
            _hStep = orthogonalWidth / _hSteps;
            _vStep = orthogonalHeight / _vSteps;

            // The origin is the lower left corner: half of fullWidth to the left of the center and
            // half the height below it.
            _stepOrigin = this.SecondaryCenter - Vec3.AxisX * fullWidth * 0.5 - orthogonalHeight * 0.5;
        }

        /// <summary>
        /// a counts columns along X and b counts rows along Z from _stepOrigin. CalculateStepData
        /// must have run first, or stale or default fields are mapped.
        /// </summary>
        private Vec3 MapPanoramaGridPoint(int a, int b)
        {
            Vec3 mappedCurvePoint = _stepOrigin + _hStep * a + _vStep * b;
            return DicomObject.ApplyPanoramaMap(mappedCurvePoint); // map to coordinate-space of panorama volume data (centered cube to volume image scaled and rotated along concave A-shaped curve)
        }

        private void UpdateCutTextureInScenePrimary()
        {
            if (PrimaryDicomObject == null || ScenePrimary == null) { return; }

            // Spline-dependent views whose curve is gone lose their primary cut texture, and the
            // field is reset so a later call creates a new one.
            if (IsSplineDependent && !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable) // remove spline curve texture if there is no curve available
            { 
                ScenePrimary.RemoveObject(CutTextureObjectPrimary, true);
                _cutTextureObjectPrimary = null;
                return;
            } 

            // This is recorded before any creation so that the one-time setup below runs only for
            // a newly made mesh.
            bool createPrimaryCutTextureIfNotExisting = (CutTextureObjectPrimary == null);

            if (this.IsPanoramic)
            {
                CalculateStepData(false); // _stepOrigin, _hStep, _vStep calculated

                // The panoramic mesh is rebuilt from the grid on every call. The existing mesh is
                // passed in and the result replaces the field.
                _cutTextureObjectPrimary = MeshFactoryDotNet.CreateParametricPatch(ScenePrimary, _hSteps, _vSteps, MapPanoramaGridPoint, _cutTextureObjectPrimary); // map to panorama space / panorama box
                // Only a new mesh is added to the scene and given the volume render effect.
                // Diffuse and specular are 0 and ambient is 1, so lighting does not shade it.
                if (createPrimaryCutTextureIfNotExisting) 
                {
                    ScenePrimary.AddObject(_cutTextureObjectPrimary);
                    PrimaryDicomObject.AssignRenderEffectToMesh(CutTextureObjectPrimary);
                    CutTextureObjectPrimary.SetRenderEffectParameter("diffuse", 0.0);
                    CutTextureObjectPrimary.SetRenderEffectParameter("specular", 0.0);
                    CutTextureObjectPrimary.SetRenderEffectParameter("ambient", (double)1);
                }
            }
            else if (createPrimaryCutTextureIfNotExisting) 
            {
                // The non-panoramic rectangle is created once here and not reshaped by this method
                // afterwards.
                _cutTextureObjectPrimary = PrimaryDicomObject.CreateRectangleMeshWithRenderEffect(0.5f, 0.5f);
                CutTextureObjectPrimary.SetRenderEffectParameter("gradient_weight", (double)PrimaryDicomObject.SolidHighlightWidth);
            }
            
            if (createPrimaryCutTextureIfNotExisting)
            {
                // Panoramic meshes use the fixed mode 7, and others use the current
                // DicomVisualizationMode.
                CutTextureObjectPrimary.SetRenderEffectParameter("mode", this.IsPanoramic ? 7 : (int)DicomVisualizationMode);
                CutTextureObjectPrimary.Opacity = _initialCutTextureOpacityPrimary;
                CutTextureObjectPrimary.IsMouseCollider = MouseColliderState.Disabled; // no clipping required
                CutTextureObjectPrimary.NameShort = "CutTextureObjectPrimary_" + "ImplantPlanningView_" + this.ImplantPlanningViewType;
                CutTextureObjectPrimary.SerializationDisabled = true;
            }

            // Visibility is applied on every call, also for an existing mesh.
            CutTextureObjectPrimary.Visible = ShowCutTexture;
        }

        private void UpdatePanoramaCutIndicator()
        {
            if (!IsPanoramic || DicomObject == null) { return; }

            // Old lines are cleared before the visibility check, so turning the frame off removes
            // lines drawn earlier.
            ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(FrameOrScaleTag);
            if (!ShowIndicatorFrame) { return; }

            // forGrid=true gives rows every 5 units, so the inner horizontal lines exist.
            CalculateStepData(true);

            ImplantPlanningHelper.ScenePrimaryCanvas.SetTag(FrameOrScaleTag);
            float lineSize = 1;
            // Grid points are mapped once into an (_hSteps+1)×(_vSteps+1) array, because
            // neighbouring segments share their end points.
            Vec3[][] pts = new Vec3[_hSteps + 1][]; 
            for (int i = 0; i <= _hSteps; i++) 
            {
                pts[i] = new Vec3[_vSteps + 1];
                for (int j = 0; j <= _vSteps; j++)
                {
                    pts[i][j] = MapPanoramaGridPoint(i, j); // contains many points that are shared between squares
                }
            }
            for(int i = 0; i <= _hSteps; i++)
            {
                // Vertical lines are drawn only at even columns, so with columns of about 2.5
                // units they are about 5 apart. Since _hSteps is even, the right edge passes this
                // check too. The edges are three times as thick, and inner lines need
                // DrawInnerLinesOnPanoramaIndicator.
                if (DrawInnerLinesOnPanoramaIndicator || (i == 0 || i == _hSteps)) 
                {
                    if (i % 2 == 0)
                    {
                        ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(pts[i][0], pts[i][_vSteps], AssignedColor , (i == 0 || i == _hSteps) ? 3 * lineSize : lineSize);
                    }
                }

                // Each row is drawn as one segment per column, joining mapped points, so it
                // follows the panorama curve. The top and bottom rows are thick.
                if (i < _hSteps) // add polylines on x-axis
                {
                    for (int j = 0; j <= _vSteps; j++)
                    {
                        if (DrawInnerLinesOnPanoramaIndicator || ((j == 0 || j == _vSteps))) 
                        {
                            ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(pts[i][j], pts[i + 1][j], AssignedColor , (j == 0 || j == _vSteps) ? 3 * lineSize : lineSize);
                        }
                    }
                }
            }
        }


        private void UpdateCutplanesInSceneSecondary()
        {
            if (SceneSecondary == null) { return; }

            // Clearing first means every early return below leaves the view without clipping.
            SceneSecondary.ClearViewClipPlanes();
            if (!SecondaryDirectionsDefined || double.IsNaN(this.SecondaryViewSliceThickness) || this.DicomVisualizationMode == DentalBaseDotNet.VoxelationObject.VisualizationMode.VOLUME_RAYCAST_OUTLINED) { return; }

            // Two opposite-facing planes at ±SecondaryViewSliceThickness along the normal bound a
            // slab around the center. A thickness of 1 gives a slab 2 units thick. Outlined
            // raycast mode gets no clip planes.
            SceneSecondary.set_ViewClipPlanes(0, new CPlane(SecondaryNormal, SecondaryCenter + SecondaryNormal * SecondaryViewSliceThickness));
            SceneSecondary.set_ViewClipPlanes(1, new CPlane(-SecondaryNormal, SecondaryCenter - SecondaryNormal * SecondaryViewSliceThickness));
            SceneSecondary.set_ViewClipPlanesEnabled(0, true);
            SceneSecondary.set_ViewClipPlanesEnabled(1, true);
        }

        public void SwitchTemporaryPanorama(bool activateTempPanorama)
        {
            if (!IsPanoramic || DicomObject == null || this.CutTextureObject == null || !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable) { return; }

            // The flag stops a second activation from overwriting the saved visibility with the
            // forced value.
            if (activateTempPanorama && !_currentlyInTemporaryPanorama)
            {
                _currentlyInTemporaryPanorama = true;
                _savedPanoramaCutTextureVisibility = ShowCutTexture;
                // The cut texture is forced visible by writing the backing field, and the
                // indicator and primary texture are then rebuilt to match.
                _showCutTexture = true;
                UpdatePanoramaCutIndicator();
                UpdateCutTextureInScenePrimary();
                // The visualization mode is switched later only if it was FDM_MPR on entry.
                _switchedPanoramaMode = DicomVisualizationMode == VoxelationObject.VisualizationMode.FDM_MPR;
            }
            else if (!activateTempPanorama && _currentlyInTemporaryPanorama)
            {
                _currentlyInTemporaryPanorama = false;
                _showCutTexture = _savedPanoramaCutTextureVisibility;
                UpdatePanoramaCutIndicator();
                UpdateCutTextureInScenePrimary();
            }

            // This runs on activation and on deactivation while the flag is set. Activation
            // selects outlined raycast, and deactivation returns to FDM_MPR.
            if (_switchedPanoramaMode)
            {
                _dicomVisualizationMode = activateTempPanorama? VoxelationObject.VisualizationMode.VOLUME_RAYCAST_OUTLINED : VoxelationObject.VisualizationMode.FDM_MPR;
                InitializeSecondaryView();

                DicomObject.VisualizationType = _dicomVisualizationMode;
                DicomObject.Visible = !activateTempPanorama;
                CutTextureObject.Visible = activateTempPanorama;

                // Implants and anchor pins in the secondary scene are told whether they are shown
                // in the outlining view.
                foreach (var planObj in SceneSecondary.ViewerObjects)
                {
                    PlanningImplant impl = planObj as PlanningImplant;
                    if (impl != null) { impl.IsInOutliningView = activateTempPanorama; }

                    AnchorPin pin = planObj as AnchorPin;
                    if (pin != null) { pin.IsInOutliningView = activateTempPanorama; }
                }

                UpdateOutliningRenderEffect(); // need to update since visible objects changed
                // The flag is cleared only on deactivation, so the mode is not switched back to
                // FDM_MPR again later.
                if (!activateTempPanorama) { _switchedPanoramaMode = false; }
                UpdateImplantMouseColliderStates(); // else collision decals may not be hidden
            }

            // Intersection markers are refreshed on every call, even when nothing switched.
            ImplantPlanningHelper.UpdateViewIntersectionMarkers(this);
        }

        private void ResetViewIntersectionMarkerManipulation()
        {
            // A panoramic view that was being manipulated leaves temporary panorama before the
            // reference is dropped.
            if (_otherViewToManipulate != null)
            {
                if (_otherViewToManipulate.IsPanoramic) { _otherViewToManipulate.SwitchTemporaryPanorama(false); }
                _otherViewToManipulate = null;
            }
        }

        private void UpdateFrameInPrimaryScene()
        {
            ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(FrameOrScaleTag);
            // Panoramic views draw the grid indicator instead, and it handles ShowIndicatorFrame
            // itself.
            if (IsPanoramic) 
            {
                UpdatePanoramaCutIndicator();
            }
            else if (ShowIndicatorFrame) 
            {
                ImplantPlanningHelper.ScenePrimaryCanvas.SetTag(FrameOrScaleTag);
                // The four corners are joined in order into a closed rectangle, three units thick.
                ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(PrimaryFrameCorners[0], PrimaryFrameCorners[1], AssignedColor , 3);
                ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(PrimaryFrameCorners[1], PrimaryFrameCorners[2], AssignedColor , 3);
                ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(PrimaryFrameCorners[2], PrimaryFrameCorners[3], AssignedColor , 3);
                ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(PrimaryFrameCorners[3], PrimaryFrameCorners[0], AssignedColor , 3);
            }

            if (customViewMarker != null) { customViewMarker.Visible = ShowIndicatorFrame; }
        }

        /// <summary>
        /// Returns a step count in units of _splineAttachedCutRectangleMoveFactor. A positive
        /// configured default wins, capped at the configured maximum. Otherwise the count is
        /// searched along the ridge curve.
        /// </summary>
        private double CalculateMinimumScrollStepSize(bool stepForward)
        {
            if (ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewDefaultStepSize > 0)
            {
                if (ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewDefaultStepSize >= ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewMaxStepSize) { return ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewMaxStepSize; }
                return ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewDefaultStepSize; 
            }
            
            // The start position is the curve point at the current cut parameter, and each trial
            // cut plane is measured against it.
            Vec3 startPosition = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RenderPointByParameterBetween0And1(CutTexturePosition, true);

            double minimumDistance = 0;
            // The starting value of 0.5 only lets the loop run at least once; the first pass
            // overwrites it.
            double tiltContemporaryStudy = 0.5;
            int n = 1;
            // Odd counts 1, 3, 5 and so on are tried until the trial cut plane is at least 4.2
            // from the start point or the trial parameter leaves the open range (0,1).
            while (Math.Abs(minimumDistance) < 4.2 &&
                (tiltContemporaryStudy > 0 && tiltContemporaryStudy < 1))
            {
                double nearPerpendicularVectorsThreshold = 0.999;
                Vec3 contemporaryTangent;
                // With position 0.5, factor 0.01 and a forward step, n=1 tries 0.51 and n=3 tries
                // 0.53.
                tiltContemporaryStudy = CutTexturePosition + (stepForward ? 1 : -1) * n * _splineAttachedCutRectangleMoveFactor;
                // *** test intermediate position
                Vec3 contemporaryPoint = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RenderPointByParameterBetween0And1(tiltContemporaryStudy, true, out contemporaryTangent);

                Vec3 contemporaryNormal = Vec3.NaN;
                // When the tangent runs almost along JawAxisTop (|dot| above 0.999 for unit
                // vectors), crossing with it would be degenerate, so JawAxisFront is used.
                if (Math.Abs(Jaw.ImplantPlanningData.JawAxisTop.Dot(contemporaryTangent)) > nearPerpendicularVectorsThreshold)
                {
                    contemporaryNormal = contemporaryTangent.Cross(Jaw.ImplantPlanningData.JawAxisFront).GetNormalized();
                }
                else 
                {
                    contemporaryNormal = contemporaryTangent.Cross(Jaw.ImplantPlanningData.JawAxisTop).GetNormalized();
                }

                // The trial center is rebuilt from the stored ridge distance and height, the same
                // way the current center relates to the curve.
                Vec3 secondaryCenter = contemporaryPoint + contemporaryNormal * this.SecondaryCenterDistanceToJawRidge + Jaw.ImplantPlanningData.JawAxisTop * this.SecondaryCenterHeightDistance;
                // *** calculate distance for intermediate cutplane
                minimumDistance = (new CPlane((ImplantPlanningViewType == ImplantPlanningViewType.SplineCut 
                    ? Jaw.ImplantPlanningData.JawAxisTop.Cross(-contemporaryNormal) 
                    : -contemporaryNormal), secondaryCenter).distanceTo(startPosition));

                // n grows after each trial, so n-2 is the last count tried. If n=1 already reaches
                // 4.2, n becomes 3 and 1 is returned. A loop stopped at the curve end still
                // returns its last count.
                n += 2;
            }
            return n - 2;
        }

        public void DoScrollStep(bool isLeftNerve, bool isStepForward= true, bool isBackStackUsed= true)
        {
            // Panoramic views first enter temporary panorama.
            if ( IsPanoramic ) { SwitchTemporaryPanorama(true); } // resolve ambiguity on panoramic cut line for arbitrary ridge shape
                 
            // The sign of the move is positive when isLeftNerve equals isStepForward: a left nerve
            // stepping forward gives +step, and a right nerve stepping forward gives -step.
            bool stepBackwardsOnOpposingSideAFterAverageThreshold = (isLeftNerve == isStepForward);
            // Steps are recorded only when the back stack is requested, the distance is automatic
            // and no fixed default step size is configured.
            bool addToBackStepsStack = isBackStackUsed && IsSplineScrollStepDistanceAuto && ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewDefaultStepSize == 0;
            // 8 is the step for panorama and any other type not handled below.
            double step = 8d;

            switch (ImplantPlanningViewType)
            {
                case ImplantPlanningViewType.SplineCut:
                case ImplantPlanningViewType.SplineTangent:
                    if( ImplantPlanningViewType == ImplantPlanningViewType.SplineTangent) { isBackStackUsed = false; } // no backward step support for tangent view

                    // The forward branch is also taken whenever the back stack is not used, in
                    // either direction.
                    if (!isBackStackUsed || (isStepForward && CanScrollForward))
                    {
                        // isLeftNerve, not isStepForward, is passed as the search direction.
                        step = IsSplineScrollStepDistanceAuto ?
                            CalculateMinimumScrollStepSize(isLeftNerve) :
                            (isBackStackUsed ? SplineScrollStepDistance : _splineScrollStepDistance);

                        SplineScrollStepDistance = IsSplineScrollStepDistanceAuto ? step : _splineScrollStepDistance;
                        
                        if (addToBackStepsStack)
                        {
                            // The step is pushed so a later backward scroll can pop and replay the
                            // same distance.
                            this.BackScrollSteps.Push(step);
                        }
                        else if (BackScrollSteps.Count > 0)
                        {
                            // Without recording, old entries are dropped so a backward scroll
                            // cannot pop a stale step.
                            this.BackScrollSteps.Clear();
                        }
                    }
                    else if (!isStepForward && CanScrollBackward)
                    {
                        // A recorded step is replayed when present. Otherwise it is computed as in
                        // the forward branch.
                        if (addToBackStepsStack && BackScrollSteps.Count > 0)
                        {
                            step = BackScrollSteps.Pop();
                        }
                        else
                        {
                            step = IsSplineScrollStepDistanceAuto ? CalculateMinimumScrollStepSize(isLeftNerve) : _splineScrollStepDistance;
                        }

                        // moveOffset is the step in curve parameter units. With position 0.55,
                        // factor 0.01 and step 8 the offset is 0.08; 0.47 is below 0.5 with the
                        // left nerve active, so step becomes 5 and the cut stops at 0.5.
                        double moveOffset = step * this._splineAttachedCutRectangleMoveFactor;
                        if (ImplantPlanningHelper.LeftNerve != null && ImplantPlanningHelper.LeftNerve.IsActivated && ((CutTexturePosition - moveOffset) < 0.5))
                        {
                            step = (CutTexturePosition - 0.5) / this._splineAttachedCutRectangleMoveFactor; // do not exceed middle
                        }
                        else if (ImplantPlanningHelper.RightNerve != null && ImplantPlanningHelper.RightNerve.IsActivated && (CutTexturePosition + moveOffset) > 0.5)
                        {
                            step = (0.5 - CutTexturePosition) / this._splineAttachedCutRectangleMoveFactor; // do not exceed middle
                        }
                    }
                    else
                    {
                        // With no allowed direction nothing moves.
                        return;
                    }

                    
                    break;

                case DentalHelperLib.ImplantPlanningViewType.ImplantCrossSection:
                case ImplantPlanningViewType.ImplantCrossSection2:
                    // Cross sections move a fixed 4 per step.
                    step = 4d;
                    break;

                case ImplantPlanningViewType.Panorama:
                    break;

                default:
                    break;
            }
            
            // MoveCutRectangle receives the signed step, which is a curve step count for spline
            // views.
            this.MoveCutRectangle((stepBackwardsOnOpposingSideAFterAverageThreshold ? 1 : -1) * step);
        }

        public void UpdateScrollStepData()
        {
            // The step size is computed only when something listens for it.
            if( OnScrollStepDoneEvent != null )
            {
                // base step distance on the most current nerve
                ImplantPlanningNerveObject nerve = null;
                // The left nerve wins when both are active.
                if( ImplantPlanningHelper.LeftNerve != null && ImplantPlanningHelper.LeftNerve.IsActivated ) { nerve = ImplantPlanningHelper.LeftNerve; }
                else if (ImplantPlanningHelper.RightNerve != null && ImplantPlanningHelper.RightNerve.IsActivated) { nerve = ImplantPlanningHelper.RightNerve; }
                
                // Without an active nerve the search direction defaults to true.
                double scrollStepSize = CalculateMinimumScrollStepSize(nerve == null || nerve.IsLeftNerve);

                OnScrollStepDoneEvent(scrollStepSize);
            }
        }

        private void ImplantPlanningData_OnSplineCurveStateChangedEvent(object sender)
        {
            UpdateSplineAttachedCutRectangleMoveFactor();
        }

        private void UpdateSplineAttachedCutRectangleMoveFactor()
        {
            if (IsSplineDependent && this.Jaw != null && this.Jaw.ImplantPlanningData != null && this.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
            {
                // The factor is 1 over the curve's render arc length, so n steps move the
                // parameter by n/arcLength. An arc length of 120 gives about 0.0083, and a step of
                // 8 moves about 0.067. The factor is kept when the curve is unavailable.
                _splineAttachedCutRectangleMoveFactor = 1 / this.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointArcLength(); // normalize distance parameter between 0 and 1 for calculating step size             
            }
        }
        
        private void UpdateCutTextureWidthToHeightRatio()
        {
            // Skips the update while the secondary scene has no valid size.
            if (secondaryView == null || double.IsNaN(secondaryView.SceneSecondary.Height) || double.IsNaN(secondaryView.SceneSecondary.Width)) { return; }

            // The zoom padding around the cut texture box is removed from the scene size, so the
            // ratio describes the area the texture is zoomed into.
            System.Windows.Forms.Padding padding = GetZoomSpacingPixels(CutTextureBoundingBox);
            double zoomedWidth = secondaryView.SceneSecondary.Width - padding.Left - padding.Right;
            double zoomedHeight = secondaryView.SceneSecondary.Height - padding.Top - padding.Bottom;

            // Only a positive ratio is stored, so zero and negative sizes, and NaN, which fails
            // the comparison, are ignored.
            if (zoomedWidth / zoomedHeight > 0)
            {
                CutTextureWidthToHeightRatio = zoomedWidth / zoomedHeight;
                // The cached primary frame corners are cleared whenever the ratio changes.
                _primaryFrameCorners.Clear();
            }
        }
    }
}
