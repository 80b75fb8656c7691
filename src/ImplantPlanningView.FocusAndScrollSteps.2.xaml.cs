/*
 * Keeps the secondary cut view of the implant planning control aimed at its focus target. It
 * derives the secondary center, up direction and normal from a focused implant or anchor pin, a
 * picked position or the jaw ridge spline, and then calls UpdateView. It also builds what the
 * primary scene shows of that cut (a cut texture mesh, a panoramic grid indicator or a rectangular
 * frame) and the clip-plane slab in the secondary scene. Spline scrolling goes through
 * DoScrollStep, which picks a step distance and passes it to MoveCutRectangle; BackScrollSteps,
 * CutTexturePosition and _splineAttachedCutRectangleMoveFactor are the state shared along that
 * path. SwitchTemporaryPanorama(true) changes visibility and render mode, and only a later call
 * with false puts the saved state back.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DentalBaseDotNet;
using DentalBaseDotNet.Tools;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalProcessors.Models.Class;
using DentalProcessors.Models.Interface;
using DentalProcessors.Models.Model;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;
using WinForms = System.Windows.Forms;

namespace DentalHelperLib
{
    public partial class ImplantPlanningView : UserControl
    {
        #region mouse and keyboard handling
        /// <summary>
        /// Recomputes SecondaryCenter, SecondaryDirectionUp and SecondaryNormal for
        /// implant-dependent views from the focused implant or anchor pin, then redraws. With
        /// updateDirectionsOnly false and an aligned view, directions that are already set are
        /// kept. refocusCenter forces the center back onto the part.
        /// </summary>
        public void UpdateImplantFocus(bool updateDirectionsOnly = false, bool refocusCenter = false)
        {
            // && binds tighter than ||, so a null ImplantToothPart passes this check and the NaN
            // reset below handles it; only a part that exists but is not added to the viewer stops
            // here.
            if (!IsImplantDependent || ImplantToothPart != null && !ImplantToothPart.IsAddedToViewer || Jaw == null)
            {
                return;
            }

            // With nothing focused, all three secondary values become NaN, and UpdateView still
            // runs at the end.
            if (ImplantToothPart == null)
            {
                SecondaryCenter = Vec3.NaN;
                SecondaryDirectionUp = Vec3.NaN;
                SecondaryNormal = Vec3.NaN;
            }
            else
            {
                // The center is placed only when asked or still undefined. Cross-section views put
                // it at the part center; other views shift it along the implant axis by
                // _ImplantAxialSignedDistanceOfSecondaryCenter.
                if (refocusCenter || SecondaryCenter.isNaN)
                {
                    SecondaryCenter = ImplantToothPart.GetCenter() + ImplantAxisOcclusal * (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2 ? 0 : _ImplantAxialSignedDistanceOfSecondaryCenter);
                }

                if (AlignImplantDependentViewToImplant)
                {
                    // This return skips UpdateView, so a plain refocus leaves directions that the
                    // user has already set untouched.
                    if (!updateDirectionsOnly && (!SecondaryDirectionUp.isNaN || !SecondaryNormal.isNaN))
                    {
                        return;
                    }

                    // Tooth numbers above 30 get +1 and all others get −1. The factor flips the up
                    // direction, and for the axial view the normal, so both jaws show the implant
                    // the same way up.
                    double upDirFactor = ImplantToothPart.Tooth.ToothNumber > 30 ? 1d : -1d;
                    Matrix4 rotAroundCutTex;

                    switch (ImplantPlanningViewType)
                    {
                        case ImplantPlanningViewType.ImplantCrossSection:
                            // This up direction is the rotation axis used below. For anchor pins
                            // it is then overwritten from SecondaryDirectionRight at the end of
                            // the branch.
                            SecondaryDirectionUp = ImplantAxisOcclusal * upDirFactor;

                            if (ImplantToothPart is AnchorPin)
                            {
                                // A pin that may not be freely formed, while focusable teeth
                                // exist, gets a fixed normal: the implant axis crossed with the
                                // jaw top axis, ignoring CutTextureRotationAngle.
                                if (!ImplantToothPart.FreeformingAllowed && ImplantPlanningHelper.TeethThatMayBeFocused != null)
                                {
                                    SecondaryNormal = ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop);
                                }
                                else
                                {
                                    // These lines keep the user's offset from the part while the
                                    // plane rotates. The center first jumps to the part center,
                                    // and then the old offset, rotated from the previous normal to
                                    // the new one, is taken off again. If the normal does not
                                    // change, the rotation is the identity and the center ends
                                    // where it started.
                                    Vec3 move = ImplantToothPart.GetCenter() - SecondaryCenter;
                                    Vec3 prevNormal = SecondaryNormal;
                                    SecondaryCenter += move;
                                    rotAroundCutTex = Matrix4.Rotation(SecondaryDirectionUp, CutTextureRotationAngle, ImplantToothPart.GetCenter());
                                    SecondaryNormal = rotAroundCutTex.MultDirMatrix(ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop));
                                    // On the first focus there is no valid previous normal, so the
                                    // center stays exactly on the part.
                                    if (!prevNormal.isNaN_Or_Infinity)
                                    {
                                        rotAroundCutTex = Matrix4.Rotation(prevNormal, SecondaryNormal, ImplantToothPart.GetCenter());
                                        Vec3 rotedMove = rotAroundCutTex.MultDirMatrix(move);
                                        SecondaryCenter -= rotedMove;
                                    }
                                }

                                // The up direction set at the start of the case was only needed as
                                // the rotation axis above. Anchor pins end up with the scaled
                                // right direction as their up.
                                SecondaryDirectionUp = SecondaryDirectionRight * upDirFactor;
                            }
                            else
                            {
                                Vec3 move = ImplantToothPart.GetCenter() - SecondaryCenter;
                                Vec3 prevNormal = SecondaryNormal;
                                SecondaryCenter += move;
                                // Plain implants rotate the mesial axis about the signed occlusal
                                // axis by CutTextureRotationAngle, through the part center.
                                rotAroundCutTex = Matrix4.Rotation(ImplantAxisOcclusal * upDirFactor, CutTextureRotationAngle, ImplantToothPart.GetCenter());
                                SecondaryNormal = rotAroundCutTex.MultDirMatrix(ImplantAxisMesial);
                                if (!prevNormal.isNaN_Or_Infinity)
                                {
                                    rotAroundCutTex = Matrix4.Rotation(prevNormal, SecondaryNormal, ImplantToothPart.GetCenter());
                                    Vec3 rotedMove = rotAroundCutTex.MultDirMatrix(move);
                                    SecondaryCenter -= rotedMove;
                                }
                            }

                            break;

                        // Same structure as the first cross section, but the normal is turned a
                        // quarter turn about the implant axis, so the two cross sections are
                        // perpendicular to each other.
                        case ImplantPlanningViewType.ImplantCrossSection2:
                            SecondaryDirectionUp = ImplantAxisOcclusal * upDirFactor;

                            if (ImplantToothPart is AnchorPin)
                            {
                                if (!ImplantToothPart.FreeformingAllowed && ImplantPlanningHelper.TeethThatMayBeFocused != null)
                                {
                                    SecondaryNormal = ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop);
                                }
                                else
                                {
                                    rotAroundCutTex = Matrix4.Rotation(SecondaryDirectionUp, CutTextureRotationAngle, ImplantToothPart.GetCenter());
                                    // For a unit axis a, a×(a×b) equals a(a·b)−b. This is the jaw
                                    // top axis with its component along the implant removed and
                                    // negated, which lies perpendicular to the first cross-section
                                    // normal. Unlike the other branches, the center is not
                                    // preserved here.
                                    SecondaryNormal = rotAroundCutTex.MultDirMatrix(ImplantAxisOcclusal.Cross(ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop)));
                                }

                                SecondaryDirectionUp = SecondaryDirectionRight * upDirFactor;
                            }
                            else
                            {
                                Vec3 move = ImplantToothPart.GetCenter() - SecondaryCenter;
                                Vec3 prevNormal = SecondaryNormal;
                                SecondaryCenter += move;
                                rotAroundCutTex = Matrix4.Rotation(ImplantAxisOcclusal * upDirFactor, CutTextureRotationAngle, ImplantToothPart.GetCenter());
                                SecondaryNormal = rotAroundCutTex.MultDirMatrix(ImplantAxisOcclusal.Cross(ImplantAxisMesial));
                                if (!prevNormal.isNaN_Or_Infinity)
                                {
                                    rotAroundCutTex = Matrix4.Rotation(prevNormal, SecondaryNormal, ImplantToothPart.GetCenter());
                                    Vec3 rotedMove = rotAroundCutTex.MultDirMatrix(move);
                                    SecondaryCenter -= rotedMove;
                                }
                            }

                            break;

                        // The axial cut looks down the implant axis. Its up direction is a jaw
                        // axis projected into the plane perpendicular to the implant: the top axis
                        // for pins, the front axis otherwise.
                        case ImplantPlanningViewType.ImplantAxial:
                            Vec3 normalDirectionOfAxialCut = ImplantToothPart is AnchorPin ? Jaw.ImplantPlanningData.JawAxisTop : Jaw.ImplantPlanningData.JawAxisFront;
                            // Removes the component along the implant axis, n − a(n·a). If n is
                            // parallel to the implant axis, the result is close to zero.
                            Vec3 newUpDir = normalDirectionOfAxialCut - ImplantAxisOcclusal * normalDirectionOfAxialCut.Dot(ImplantAxisOcclusal);
                            // A degenerate projection cannot be normalized, so the raw jaw top
                            // axis is used instead.
                            if (newUpDir.isNaN_Or_Infinity || newUpDir.SquareLength < _epsilon)
                            {
                                SecondaryDirectionUp = Jaw.ImplantPlanningData.JawAxisTop;
                            }
                            else
                            {
                                newUpDir = newUpDir.GetNormalized();
                                SecondaryDirectionUp = newUpDir;
                            }

                            SecondaryNormal = -ImplantAxisOcclusal * upDirFactor;
                            break;

                        default:
                            // An unknown view type fails loudly only under a debugger. Otherwise
                            // the directions stay as they were.
                            if (Debugger.IsAttached)
                            {
                                throw new Exception("Unknown implant dependent implant planning view type when updating implant focus.");
                            }
                            break;
                    }
                }
                else
                {
                    // Views that are not aligned use fixed jaw axes. Cross sections keep the jaw
                    // top as up and turn the jaw front about it by CutTextureRotationAngle through
                    // the center. The axial view looks along the negative top axis with the front
                    // as up.
                    SecondaryDirectionUp = ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2 ? Jaw.ImplantPlanningData.JawAxisTop : Jaw.ImplantPlanningData.JawAxisFront;
                    SecondaryNormal = ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2 ? Matrix4.Rotation(SecondaryDirectionUp, CutTextureRotationAngle, SecondaryCenter).MultDirMatrix(Jaw.ImplantPlanningData.JawAxisFront) : -Jaw.ImplantPlanningData.JawAxisTop;
                }
            }

            UpdateView(true);
        }

        /// <summary>
        /// Turns a desired 3D point into the three spline-view values: distance outward from the
        /// ridge, height above it, and curve parameter. SecondaryCenter itself is not written here.
        /// Calling it for a view that is not spline-attached, or with no spline, throws under a
        /// debugger and returns otherwise.
        /// </summary>
        public void SetSecondaryCenterInSplineAttachedViewAndUpdateSpecificViewValues(Vec3 newDesiredSecondaryCenter)
        {
            if (!IsSplineAttached || Jaw == null || Jaw.ImplantPlanningData == null || !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Do not try to update spline attached view specific values in not spline attached views or when panoramic curve is not available.");
                }

                return;
            }

            int primaryCurveIndex = -1;
            int curveLineSegmentIndex = -1;
            // The nearest render point fills both indices by ref. The tangent and the 0..1
            // parameter below are looked up from those same indices, so all three refer to one
            // curve location.
            Vec3 curvePointOnPlane = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(newDesiredSecondaryCenter, ref primaryCurveIndex, ref curveLineSegmentIndex);
            Vec3 curveTangente = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(primaryCurveIndex, curveLineSegmentIndex);
            // Projects the point into the plane through the curve point whose normal is the
            // tangent, which drops any offset along the curve.
            Vec3 secondaryCenterOnPlane = new CPlane(curveTangente, curvePointOnPlane).projectPoint(newDesiredSecondaryCenter);
            Vec3 outsideDirection = GetOutsideDirectionForSplineAttachedView(curveTangente);

            // Both distances are measured from the curve point: along the outward direction for
            // this tangent, and along the jaw top axis.
            SecondaryCenterDistanceToJawRidge = secondaryCenterOnPlane.Dot(outsideDirection) - curvePointOnPlane.Dot(outsideDirection);
            SecondaryCenterHeightDistance = secondaryCenterOnPlane.Dot(Jaw.ImplantPlanningData.JawAxisTop) - curvePointOnPlane.Dot(Jaw.ImplantPlanningData.JawAxisTop);
            CutTexturePosition = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetPointParameterBetween0And1(primaryCurveIndex, curveLineSegmentIndex);
        }

        /// <summary>
        /// Moves the secondary focus to a picked world position in the way each view type allows.
        /// Invalid positions, a missing secondary scene, or a view where focus setting is
        /// disallowed change nothing.
        /// </summary>
        public void SetFocusToPosition(Vec3 newPosition)
        {
            if (SceneSecondary == null || newPosition.isNaN_Or_Infinity || !IsSettingFocusAllowed)
            {
                return;
            }

            ImplantPlanningViewType usedImplantPlanningViewType = ImplantPlanningViewType;

            switch (usedImplantPlanningViewType)
            {
                case ImplantPlanningViewType.Side:
                case ImplantPlanningViewType.Front:
                    SecondaryCenter = newPosition;
                    break;

                case ImplantPlanningViewType.Top:
                    SecondaryCenter = newPosition;

                    // set the cut position of the spline attached view to this too
                    if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                    {
                        // A picked point in the top view also moves the spline cut plane to that
                        // point's z height.
                        ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.MoveCutPlaneAndSplineCurveToZPosition(SecondaryCenter.z);
                    }

                    break;

                case ImplantPlanningViewType.ImplantCrossSection:
                case ImplantPlanningViewType.ImplantAxial:
                case ImplantPlanningViewType.ImplantCrossSection2:
                    // Implant-dependent views snap the focus onto the nearest point of their cut
                    // texture surface.
                    SecondaryCenter = CutTextureObject.findNearestPoint(newPosition).LocationGlobal;
                    break;

                case ImplantPlanningViewType.SplineCut:
                case ImplantPlanningViewType.SplineTangent:
                    SetSecondaryCenterInSplineAttachedViewAndUpdateSpecificViewValues(newPosition);
                    break;

                case ImplantPlanningViewType.Panorama:
                    if (Jaw == null || Jaw.ImplantPlanningData == null || !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable || double.IsNaN(PanoramaLength) || double.IsNaN(PanoramaHeight))
                    {
                        return;
                    }

                    // A box centered at the origin of the panoramic coordinates: PanoramaLength by
                    // PanoramaThickness by PanoramaHeight. For example, with length 100 and height
                    // 40, it spans x −50..50 and z −20..20.
                    ABox3 panoramaSurroundingBox = new ABox3(new Vec3(-PanoramaLength * 0.5d, -(Jaw.ImplantPlanningData.PanoramaThickness * 0.5d), -PanoramaHeight * 0.5d), new Vec3(PanoramaLength * 0.5d, Jaw.ImplantPlanningData.PanoramaThickness * 0.5d, PanoramaHeight * 0.5d));
                    // The position is converted to secondary coordinates and clamped into the box,
                    // so a point at x 70 with length 100 lands at x 50. A NaN result keeps the old
                    // center.
                    Vec3 newSecondaryCoordsOnPanoramicPlane = panoramaSurroundingBox.GetNearestPoint(GetSecondaryCoordinate(newPosition), false);
                    if (!newSecondaryCoordsOnPanoramicPlane.isNaN_Or_Infinity)
                    {
                        SecondaryCenter = newSecondaryCoordsOnPanoramicPlane;
                    }

                    break;

                case ImplantPlanningViewType.Custom:
                    SecondaryCenter = newPosition;
                    PositionCustomViewHelperObjects();
                    break;

                default:
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("Not supported ImplantPlanningViewType.");
                    }

                    break;
            }

            // A new focus makes the stored backward steps meaningless, so they are dropped before
            // the step size is recalculated and the view is redrawn. The early return in the
            // Panorama case skips all three.
            BackScrollSteps.Clear();
            UpdateScrollStepData();
            UpdateView(true);
        }
        #endregion

        #region SceneSecondaryView specific methods

        /// <summary>
        /// Sets the panoramic sampling grid (_hSteps, _vSteps, _hStep, _vStep, _stepOrigin) around
        /// SecondaryCenter, using cells of at most about 5 units. forGrid false gives a single row
        /// for the texture mesh; true also subdivides vertically for the indicator.
        /// </summary>
        private void CalculateStepData(bool forGrid)
        {
            double minStepHSize = 5;
            double cutTextureWidth = CutTextureWidth;
            double scaledWidth = cutTextureWidth;
            double actualCutPlaneSize = cutTextureWidth;

            // When this condition holds and the center is off zero in x, the grid is trimmed to
            // stay within ±cutTextureWidth/2. For width 60 and center x −10, the origin lands at
            // −30 and the span is 50, so x runs −30..20. For center x +10, it runs −20..30.
            if (cutTextureWidth > PanoramaLength * _initialCutTextureOpacitySecondary)
            {
                if (SecondaryCenter.x != 0)
                {
                    scaledWidth = cutTextureWidth + (SecondaryCenter.x < 0 ? SecondaryCenter.x * 2d : 0);
                    actualCutPlaneSize = cutTextureWidth - Math.Abs(SecondaryCenter.x);
                }
            }

            //raster at least small enough
            _hSteps = (int)Math.Floor(2d * actualCutPlaneSize / minStepHSize);
            // The column count is twice the width over 5, rounded up to even and at least 2. Width
            // 52 gives floor(20.8) = 20. Width 43 gives 17, which becomes 18. The indicator draws
            // vertical lines only on even columns, so an even count keeps both edges among them.
            if (_hSteps % 2 == 1)
            {
                _hSteps += 1;
            }

            if (_hSteps < 2)
            {
                _hSteps = 2;
            }

            // The height under 5 gives floor 0, which becomes one row.
            _vSteps = forGrid ? (int)Math.Floor(CutTextureHeight / minStepHSize) : 1;
            if (_vSteps < 1)
            {
                _vSteps = 1;
            }

            Vec3 stepSizeX = Vec3.AxisX * actualCutPlaneSize;
            Vec3 stepSizeZ = Vec3.AxisZ * CutTextureHeight;

            // Per-index offsets, so grid point (a, b) sits at origin + a·_hStep + b·_vStep with a
            // in 0.._hSteps and b in 0.._vSteps.
            _hStep = stepSizeX / _hSteps;
            _vStep = stepSizeZ / _vSteps;

            // The grid starts at its lower-left corner: half the (possibly trimmed) width left of
            // the center and half the height below it.
            _stepOrigin = SecondaryCenter - Vec3.AxisX * scaledWidth * 0.5d - stepSizeZ * 0.5d;
        }

        /// <summary>
        /// Grid callback shared by the texture patch and the indicator. It maps panoramic grid
        /// indices to world space through DicomObject.ApplyPanoramaMap, so CalculateStepData must
        /// run first.
        /// </summary>
        private Vec3 MapPanoramaGridPoint(int a, int b)
        {
            return DicomObject.ApplyPanoramaMap(_stepOrigin + _hStep * a + _vStep * b);
        }

        /// <summary>
        /// Creates or refreshes the mesh in the primary scene that shows this view's cut. A
        /// panoramic view rebuilds a curved patch on every call; other views create a rectangle
        /// once. A spline-dependent view without a spline removes the mesh.
        /// </summary>
        private void UpdateCutTextureInScenePrimary()
        {
            if (PrimaryDicomObject == null || ScenePrimary == null)
            {
                return;
            }

            // Removing the mesh and nulling the field means the next call with a spline available
            // creates it fresh, with its one-time setup.
            bool isSplineAttachedButNotAvailable = IsSplineDependent && !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable;
            if (isSplineAttachedButNotAvailable)
            {
                ScenePrimary.RemoveObject(CutTextureObjectPrimary, true);
                _cutTextureObjectPrimary = null;

                return;
            }

            // Captured before the patch call below fills the field, so the one-time setup runs
            // only for a mesh created by this call.
            bool creatingNewCutTexture = CutTextureObjectPrimary == null;

            if (IsPanoramic)
            {
                CalculateStepData(false);
                // Single-row step data is enough for the surface. The existing object is passed
                // in, so later calls update it rather than add a new one.
                _cutTextureObjectPrimary = MeshFactoryDotNet.CreateParametricPatch(ScenePrimary, _hSteps, _vSteps, MapPanoramaGridPoint, _cutTextureObjectPrimary);

                if (creatingNewCutTexture)
                {
                    ScenePrimary.AddObject(_cutTextureObjectPrimary);
                    PrimaryDicomObject.AssignRenderEffectToMesh(CutTextureObjectPrimary);
                    // Zero diffuse and specular with full ambient render the slice at its own
                    // brightness, without scene lighting.
                    CutTextureObjectPrimary.SetRenderEffectParameter("diffuse", 0d);
                    CutTextureObjectPrimary.SetRenderEffectParameter("specular", 0d);
                    CutTextureObjectPrimary.SetRenderEffectParameter("ambient", 1d);
                }
            }
            else if (creatingNewCutTexture)
            {
                _cutTextureObjectPrimary = PrimaryDicomObject.CreateRectangleMeshWithRenderEffect(0.5f, 0.5f);
                CutTextureObjectPrimary.SetRenderEffectParameter("gradient_weight", PrimaryDicomObject.SolidHighlightWidth);
            }

            // Settings applied only once, at creation. Later calls change only the visibility
            // below.
            if (creatingNewCutTexture)
            {
                CutTextureObjectPrimary.SetRenderEffectParameter("mode", IsPanoramic ? (int)VoxelationObject.VisualizationMode.BRICKS : (int)DicomVisualizationMode);

                CutTextureObjectPrimary.Opacity = _initialCutTextureOpacityPrimary;
                CutTextureObjectPrimary.IsMouseCollider = MouseColliderState.Off;
                CutTextureObjectPrimary.NameShort = "CutTextureObjectPrimary_ImplantPlanningView_" + ImplantPlanningViewType;
                CutTextureObjectPrimary.SerializationDisabled = true;
            }

            // Visibility follows ShowCutTexture on every call, which lets SwitchTemporaryPanorama
            // show or hide the texture just by calling this again.
            CutTextureObjectPrimary.Visible = ShowCutTexture;
        }

        /// <summary>
        /// Draws the panoramic cut as a wireframe grid on the primary canvas. Old tagged lines are
        /// cleared first, so turning ShowIndicatorFrame off leaves nothing drawn.
        /// </summary>
        private void UpdatePanoramaCutIndicator()
        {
            if (!IsPanoramic || DicomObject == null)
            {
                return;
            }

            ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(FrameOrScaleTag);

            if (!ShowIndicatorFrame)
            {
                return;
            }

            // Full grid step data this time, with rows every 5 units, instead of the single row
            // the texture uses.
            CalculateStepData(true);
            ImplantPlanningHelper.ScenePrimaryCanvas.SetTag(FrameOrScaleTag);
            float lineboldness = 1;

            // Calculate points in grid at once
            Vec3[][] points = new Vec3[_hSteps + 1][];
            // Each grid point is mapped once and cached, because every point is an end of both a
            // vertical and a horizontal line.
            for (int a = 0; a <= _hSteps; a++)
            {
                points[a] = new Vec3[(_vSteps + 1)];
                for (int b = 0; b <= _vSteps; b++)
                {
                    points[a][b] = MapPanoramaGridPoint(a, b);
                }
            }

            for (int a = 0; a <= _hSteps; a++)
            {
                // Inner lines are optional, but the first and last columns are always drawn and
                // three times as thick.
                if (DrawInnerLinesOnPanoramaIndicator || a == 0 || a == _hSteps)
                {
                    // Only even columns get vertical lines. With _hSteps 4 and inner lines on,
                    // verticals appear at a = 0, 2 and 4, with 0 and 4 drawn thick.
                    if (a % 2 == 0)
                    {
                        ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(points[a][0], points[a][_vSteps], AssignedColor, a == 0 || a == _hSteps ? lineboldness * 3 : lineboldness);
                    }
                }

                // The last column has no neighbor to its right, so it draws no horizontal
                // segments.
                if (a >= _hSteps)
                {
                    continue;
                }

                // Horizontal segments run between columns a and a+1 on every row. Rows 0 and
                // _vSteps form the thick top and bottom edges.
                for (int b = 0; b <= _vSteps; b++)
                {
                    if (DrawInnerLinesOnPanoramaIndicator || b == 0 || b == _vSteps)
                    {
                        ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(points[a][b], points[a + 1][b], AssignedColor, b == 0 || b == _vSteps ? lineboldness * 3 : lineboldness);
                    }
                }
            }
        }

        /// <summary>
        /// Limits the secondary scene to a slab of SecondaryViewSliceThickness on each side of the
        /// cut plane. It sets no planes when directions or thickness are undefined, or in MIP mode.
        /// </summary>
        private void UpdateCutplanesInSceneSecondary()
        {
            if (SceneSecondary == null)
            {
                return;
            }

            // Old planes are removed first, so the early return below leaves the scene unclipped.
            SceneSecondary.ClearViewClipPlanes();

            if (!SecondaryDirectionsDefined || double.IsNaN(SecondaryViewSliceThickness) || DicomVisualizationMode == VoxelationObject.VisualizationMode.MIP)
            {
                return;
            }

            // Two opposing planes at center ± normal·thickness enclose the slab. A thickness of 1
            // gives a slab 2 units thick centered on SecondaryCenter.
            SceneSecondary.SetViewClipPlanes(0, new CPlane(SecondaryNormal, SecondaryCenter + SecondaryNormal * SecondaryViewSliceThickness));
            SceneSecondary.SetViewClipPlanes(1, new CPlane(-SecondaryNormal, SecondaryCenter - SecondaryNormal * SecondaryViewSliceThickness));
            SceneSecondary.SetViewClipPlanesEnabled(0, true);
            SceneSecondary.SetViewClipPlanesEnabled(1, true);
        }

        /// <summary>
        /// Temporarily shows a panoramic view as its cut texture, for example while scrolling, and
        /// back again. Activation saves ShowCutTexture and forces it on; deactivation restores it.
        /// If the view was in MIP, it also switches the render mode for the duration.
        /// </summary>
        public void SwitchTemporaryPanorama(bool activateTempPanorama)
        {
            if (!IsPanoramic || DicomObject == null || CutTextureObject == null || !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
            {
                return;
            }

            // Both state branches check _currentlyInTemporaryPanorama, so repeated activations do
            // not overwrite the saved visibility.
            if (activateTempPanorama && !_currentlyInTemporaryPanorama)
            {
                _currentlyInTemporaryPanorama = true;

                _savedPanoramaCutTextureVisibility = ShowCutTexture;
                _showCutTexture = true;

                UpdatePanoramaCutIndicator();
                UpdateCutTextureInScenePrimary();

                // The mode switch happens only when the view entered the temporary state from MIP.
                // Other modes keep rendering as they are.
                _switchedPanoramaMode = DicomVisualizationMode == VoxelationObject.VisualizationMode.MIP;
            }
            else if (!activateTempPanorama && _currentlyInTemporaryPanorama)
            {
                _currentlyInTemporaryPanorama = false;

                _showCutTexture = _savedPanoramaCutTextureVisibility;

                UpdatePanoramaCutIndicator();
                UpdateCutTextureInScenePrimary();
            }

            // This block runs on every call while the flag is set, including repeated activations.
            // The flag is cleared only after a deactivation has switched back to MIP.
            if (_switchedPanoramaMode)
            {
                // Activation shows COPPER on the cut texture while the volume object is hidden.
                // Deactivation returns to MIP with the volume visible and the texture hidden.
                _dicomVisualizationMode = activateTempPanorama ? VoxelationObject.VisualizationMode.COPPER : VoxelationObject.VisualizationMode.MIP;

                InitializeSecondaryView();
                DicomObject.VisualizationType = _dicomVisualizationMode;
                DicomObject.Visible = !activateTempPanorama;
                CutTextureObject.Visible = activateTempPanorama;

                // Implants and anchor pins in the secondary scene switch to outlining while the
                // temporary panorama is active.
                for (int a = 0; a < SceneSecondary.ViewerObjects.Count; a++)
                {
                    if (SceneSecondary.ViewerObjects[a] is PlanningImplant secondaryPlanningImplant)
                    {
                        secondaryPlanningImplant.IsInOutliningView = activateTempPanorama;
                    }

                    if (SceneSecondary.ViewerObjects[a] is AnchorPin secondaryPlanningAnchorPin)
                    {
                        secondaryPlanningAnchorPin.IsInOutliningView = activateTempPanorama;
                    }
                }

                UpdateOutliningRenderEffect();

                if (!activateTempPanorama)
                {
                    _switchedPanoramaMode = false;
                }

                UpdateImplantMouseColliderStates();
            }

            // Intersection markers are refreshed on every call, whether or not the state changed.
            ImplantPlanningHelper.UpdateViewIntersectionMarkers(this);
        }

        /// <summary>
        /// Ends a manipulation of another view through its intersection marker. A panoramic target
        /// leaves its temporary panorama, and the reference is dropped.
        /// </summary>
        private void ResetViewIntersectionMarkerManipulation()
        {
            if (_otherViewToManipulate == null)
            {
                return;
            }

            if (_otherViewToManipulate.IsPanoramic)
            {
                _otherViewToManipulate.SwitchTemporaryPanorama(false);
            }

            _otherViewToManipulate = null;
        }

        #endregion

        #region Cut texture and frame handling

        /// <summary>
        /// Redraws this view's indicator in the primary scene: the grid for panoramic views, or
        /// otherwise the frame rectangle when enabled. The custom view marker follows the same
        /// ShowIndicatorFrame switch.
        /// </summary>
        private void UpdateFrameInPrimaryScene()
        {
            ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(FrameOrScaleTag);

            if (IsPanoramic)
            {
                UpdatePanoramaCutIndicator();
            }
            else if (ShowIndicatorFrame)
            {
                ImplantPlanningHelper.ScenePrimaryCanvas.SetTag(FrameOrScaleTag);

                // The four corners are joined in order 0-1-2-3 and closed back to 0, each line
                // drawn at width 3.
                ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(PrimaryFrameCorners[0], PrimaryFrameCorners[1], AssignedColor, 3);
                ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(PrimaryFrameCorners[1], PrimaryFrameCorners[2], AssignedColor, 3);
                ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(PrimaryFrameCorners[2], PrimaryFrameCorners[3], AssignedColor, 3);
                ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(PrimaryFrameCorners[3], PrimaryFrameCorners[0], AssignedColor, 3);
            }

            if (customViewMarker != null)
            {
                customViewMarker.Visible = ShowIndicatorFrame;
            }
        }

        #endregion

        #region spline scroll methods

        /// <summary>
        /// Returns a spline scroll step in arc-length units, counted in multiples of
        /// _splineAttachedCutRectangleMoveFactor. A positive configured default step wins, capped
        /// at the configured maximum. Otherwise the curve is probed for the smallest step that
        /// moves the cut plane at least 4.2 units away from the current position.
        /// </summary>
        private double CalculateMinimumScrollStepSize(bool stepForward)
        {
            if (ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewDefaultStepSize > 0)
            {
                return ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewDefaultStepSize < ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewMaxStepSize ? ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewDefaultStepSize : ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewMaxStepSize;
            }

            // The current spline point is the reference that each probed cut plane is measured
            // against.
            Vec3 curPos = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RenderPointByParameterBetween0And1(CutTexturePosition, true);
            double curDistance = 0.0d;
            double tiltContemporaryStudy = 0.5d;
            int count = 1;

            // Probing stops once a plane is 4.2 or more away, or when the probed parameter leaves
            // the open range 0..1 at either end of the curve.
            while (Math.Abs(curDistance) < 4.2d && tiltContemporaryStudy > 0.0d && tiltContemporaryStudy < 1.0d)
            {
                double curveAttachmentClearance = 0.999d;
                Vec3 pGradFactor = Vec3.NaN;
                // Probes at odd multiples 1, 3, 5, … of the per-unit parameter step, forward or
                // backward.
                tiltContemporaryStudy = CutTexturePosition + (stepForward ? 1 : -1) * count * _splineAttachedCutRectangleMoveFactor;
                Vec3 contemporaryPoint = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RenderPointByParameterBetween0And1(tiltContemporaryStudy, true, out pGradFactor);

                Vec3 rotateSecondaryCenterAroundRotAxis = Vec3.NaN;
                // When the curve direction is almost parallel to the jaw top axis, crossing with
                // it would be degenerate, so the front axis is used instead.
                if (Math.Abs(Jaw.ImplantPlanningData.JawAxisTop.Dot(pGradFactor)) > curveAttachmentClearance)
                {
                    rotateSecondaryCenterAroundRotAxis = pGradFactor.Cross(Jaw.ImplantPlanningData.JawAxisFront).GetNormalized();
                }
                else
                {
                    rotateSecondaryCenterAroundRotAxis = pGradFactor.Cross(Jaw.ImplantPlanningData.JawAxisTop).GetNormalized();
                }

                // The center at the probed point keeps the view's current outward and height
                // offsets from the ridge.
                Vec3 curSecondaryCenter = contemporaryPoint + (GetOutsideDirectionForSplineAttachedView(pGradFactor) * SecondaryCenterDistanceToJawRidge) + (Jaw.ImplantPlanningData.JawAxisTop * SecondaryCenterHeightDistance);

                // SplineCut measures against a plane whose normal is the top axis crossed with the
                // negated rotation axis. Other views use the negated rotation axis as the normal.
                curDistance = new CPlane(ImplantPlanningViewType == ImplantPlanningViewType.SplineCut ? Jaw.ImplantPlanningData.JawAxisTop.Cross(-rotateSecondaryCenterAroundRotAxis) : -rotateSecondaryCenterAroundRotAxis, curSecondaryCenter).distanceTo(curPos);

                count += 2;
            }

            // count is 2 past the last probe, so this returns the multiple that was probed last.
            // If the first probe at 1 already reaches 4.2, the step is 1.
            return count - 2;
        }

        /// <summary>
        /// Moves the cut one step along the spline, or along the implant for cross sections, by
        /// calling MoveCutRectangle with a signed distance. Spline views pick the distance from the
        /// automatic search, the configured value or the back stack. A backward step may be
        /// shortened to stop at the curve middle when a nerve is active.
        /// </summary>
        public void DoScrollStep(bool isLeftNerve, bool isStepForward = true, bool isBackStackUsed = true)
        {
            if (IsPanoramic)
            {
                SwitchTemporaryPanorama(true);
            }

            // The sign of the move is positive when isLeftNerve and isStepForward agree, and
            // negative otherwise.
            bool rotationalMove = isLeftNerve == isStepForward;
            // The back stack is used only for automatic steps with no configured default. Only
            // then can a backward step replay the exact forward distance.
            bool shouldUseAutomaticStepSize = isBackStackUsed && IsSplineScrollStepDistanceAuto && ApplicationSettingsProviderImplantPlanning.Instance.CurveCutViewDefaultStepSize == 0;
            double newScrollStepDistance = 8d;

            switch (ImplantPlanningViewType)
            {
                case ImplantPlanningViewType.SplineCut:
                case ImplantPlanningViewType.SplineTangent:
                {
                    // Tangent views never use the back stack, so every step takes the forward
                    // branch below, whatever its direction.
                    if (ImplantPlanningViewType == ImplantPlanningViewType.SplineTangent)
                    {
                        isBackStackUsed = false;
                    }

                    // The automatic search is given isLeftNerve as its direction. The resulting
                    // distance is also stored in SplineScrollStepDistance.
                    if (!isBackStackUsed || (isStepForward && CanScrollForward))
                    {
                        newScrollStepDistance = IsSplineScrollStepDistanceAuto ? CalculateMinimumScrollStepSize(isLeftNerve) : (isBackStackUsed ? SplineScrollStepDistance : _splineScrollStepDistance);
                        SplineScrollStepDistance = IsSplineScrollStepDistanceAuto ? newScrollStepDistance : _splineScrollStepDistance;

                        // Automatic forward steps are pushed so the matching backward step can pop
                        // them. Any other step invalidates the stack.
                        if (shouldUseAutomaticStepSize)
                        {
                            BackScrollSteps.Push(newScrollStepDistance);
                        }
                        else if (BackScrollSteps.Count > 0)
                        {
                            BackScrollSteps.Clear();
                        }
                    }
                    else if (!isStepForward && CanScrollBackward)
                    {
                        // A backward step replays the last forward distance when one is stored,
                        // and otherwise computes one afresh.
                        if (shouldUseAutomaticStepSize && BackScrollSteps.Count > 0)
                        {
                            newScrollStepDistance = BackScrollSteps.Pop();
                        }
                        else
                        {
                            newScrollStepDistance = IsSplineScrollStepDistanceAuto ? CalculateMinimumScrollStepSize(isLeftNerve) : _splineScrollStepDistance;
                        }

                        // The backward move in curve parameter units is shortened so it stops at
                        // 0.5. For example, position 0.6, factor 0.01 and step 15 give 0.15; 0.6 −
                        // 0.15 < 0.5, so with the left nerve active the step becomes (0.6 − 0.5) /
                        // 0.01 = 10.
                        double moveAmountBackwards = newScrollStepDistance * _splineAttachedCutRectangleMoveFactor;
                        if (ImplantPlanningHelper.LeftNerve?.IsActivated == true && CutTexturePosition - moveAmountBackwards < 0.5)
                        {
                            newScrollStepDistance = (CutTexturePosition - 0.5) / _splineAttachedCutRectangleMoveFactor;
                        }
                        else if (ImplantPlanningHelper.RightNerve?.IsActivated == true && CutTexturePosition + moveAmountBackwards > 0.5)
                        {
                            newScrollStepDistance = (0.5 - CutTexturePosition) / _splineAttachedCutRectangleMoveFactor;
                        }
                    }
                    else
                    {
                        // No room to scroll in the requested direction: the cut stays where it is.
                        return;
                    }

                    break;
                }
                case ImplantPlanningViewType.ImplantCrossSection:
                case ImplantPlanningViewType.ImplantCrossSection2:
                    // Cross sections step 4 units. Every other view type keeps the default of 8.
                    newScrollStepDistance = 4d;
                    break;
            }

            MoveCutRectangle(((rotationalMove ? 1d : -1d) * newScrollStepDistance));
        }

        /// <summary>
        /// Tells subscribers of OnScrollStepDoneEvent the next automatic step size. The left nerve
        /// is checked first; with no active nerve, or the left one, the search is given true as its
        /// direction, otherwise false.
        /// </summary>
        public void UpdateScrollStepData()
        {
            if (OnScrollStepDoneEvent == null)
            {
                return;
            }

            ImplantPlanningNerveObject activeNerve = null;
            if (ImplantPlanningHelper.LeftNerve?.IsActivated == true)
            {
                activeNerve = ImplantPlanningHelper.LeftNerve;
            }
            else if (ImplantPlanningHelper.RightNerve?.IsActivated == true)
            {
                activeNerve = ImplantPlanningHelper.RightNerve;
            }

            OnScrollStepDoneEvent.Invoke(CalculateMinimumScrollStepSize(activeNerve == null || activeNerve.IsLeftNerve));
        }

        private void ImplantPlanningData_OnSplineCurveStateChangedEvent(object sender)
        {
            UpdateSplineAttachedCutRectangleMoveFactor();
        }

        /// <summary>
        /// _splineAttachedCutRectangleMoveFactor converts an arc-length distance into a change of
        /// the 0..1 curve parameter. An arc length of 80 gives 0.0125, so a step of 8 moves the
        /// parameter by 0.1. When no spline is available, the old factor is kept.
        /// </summary>
        private void UpdateSplineAttachedCutRectangleMoveFactor()
        {
            if (IsSplineDependent && Jaw != null && Jaw.ImplantPlanningData != null && Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
            {
                _splineAttachedCutRectangleMoveFactor = 1d / Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointArcLength();
            }
        }

        #endregion

        #region properties

        /// <summary>
        /// Sets CutTextureWidthToHeightRatio from the pixel area of the secondary scene left after
        /// the zoom padding around the cut texture bounds. A ratio that is zero, negative or NaN
        /// leaves the stored ratio and the frame corners unchanged.
        /// </summary>
        private void UpdateCutTextureWidthToHeightRatio()
        {
            if (secondaryView == null || double.IsNaN(secondaryView.SceneSecondary.Height) || double.IsNaN(secondaryView.SceneSecondary.Width))
            {
                return;
            }

            WinForms.Padding curZoomBorderPixels = GetZoomSpacingPixels(CutTextureBoundingBox);
            double pixWidth = secondaryView.SceneSecondary.Width - curZoomBorderPixels.Left - curZoomBorderPixels.Right;
            double pixHeight = secondaryView.SceneSecondary.Height - curZoomBorderPixels.Top - curZoomBorderPixels.Bottom;
            if (pixWidth / pixHeight > 0)
            {
                CutTextureWidthToHeightRatio = pixWidth / pixHeight;

                // a new primary rect is needed
                _primaryFrameCorners.Clear();
            }
        }

        #endregion

    }
}
