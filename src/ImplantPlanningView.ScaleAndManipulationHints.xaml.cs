/*
 * Draws the secondary view's scale, its orientation markers, its manipulation hints (arrows or a
 * stop sign) and its implant direction lines, and keeps the panorama image bounds and the per-part
 * render effects in line with the current cut. Most methods read the same cut state
 * (SecondaryCenter, SecondaryDirectionRight, SecondaryDirectionUp, CutTextureWidth,
 * CutTextureHeight) and turn it into world points, which they pass to a scene canvas or overlay.
 * UpdateManipulationHintsAndOrientationPreview clears the hint layer and then draws the chosen
 * hint. It draws an arrow unconditionally for unrestricted view types; for restricted ones it
 * draws it only when DrawingOfManipulationArrowAllowed reports that the cut can still move that
 * way. The drawing helpers set a layer tag before adding lines, so that ClearAllWithTag can later
 * remove exactly that group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using DentalData.ImplantPlanning;
using Color = System.Drawing.Color;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for ImplantPlanningView.xaml
    /// </summary>
    public partial class ImplantPlanningView : UserControl
    {

        /// <summary>
        /// Projects the cut center, and one step along each of the right and up directions, through
        /// the secondary scene's screen matrix. The screen distances between those points become
        /// the scale's pixels per unit along each axis. Example: if one right step lands 4 px from
        /// the projected center, lengthX is 4, and a cut width of 20 gives maxScaleWidth =
        /// (int)(80) - 1 = 79.
        /// </summary>
        private void UpdateScale()
        {

            // Panoramic views, a disabled scale, a missing scene or control, and any NaN or
            // infinite cut vector all leave ScaleSettings unchanged.
            if (IsPanoramic || SceneSecondary == null || _secondaryViewControl == null || !_drawScale || SecondaryCenter.isNaN_Or_Infinity || SecondaryDirectionRight.isNaN_Or_Infinity || SecondaryDirectionUp.isNaN_Or_Infinity)
            {
                return;
            }

            Matrix4 screenMatrix = SceneSecondary.ScreenMatrix;
            var originScreen = screenMatrix * SecondaryCenter;
            var xScreen = screenMatrix * (SecondaryCenter + SecondaryDirectionRight);
            var yScreen = screenMatrix * (SecondaryCenter + SecondaryDirectionUp);

            // These are screen lengths of one world step along each cut direction, so they scale
            // linearly with zoom.
            double lengthX = (xScreen - originScreen).GetLength();
            double lengthY = (yScreen - originScreen).GetLength();

            // The cut size in world units times pixels per unit gives the largest extent, in
            // pixels, that the scale may take inside the cut texture.
            int maxScaleWidth = (int)(CutTextureWidth * lengthX) - 1;
            int maxScaleHeight = (int)(CutTextureHeight * lengthY);
            int fontSize = 8;

            // ScalePosition is the projected corner found by going half the cut height down and
            // half the cut width left from the center. IsFlipped negates both halves, which moves
            // the scale to the diagonally opposite corner. The grid origin stays at the projected
            // cut center.
            SceneSecondary.ScaleSettings = new ScaleSettings
            {
                AutoLayout = false,
                Enabled = true,
                GridEnabled = ShowGrid,
                AdaptiveGrid = false,
                DrawInForeground = false,
                FontSize = fontSize,
                HorizontalPixelPerMm = lengthX,
                VerticalPixelPerMm = lengthY,
                ScalePosition = screenMatrix * (SecondaryCenter - SecondaryDirectionUp * CutTextureHeight * (IsFlipped ? -0.5 : 0.5) - SecondaryDirectionRight * CutTextureWidth * (IsFlipped ? -0.5 : 0.5)),
                MaxScaleWidth = maxScaleWidth,
                MaxScaleHeight = maxScaleHeight,
                GridOrigin = screenMatrix * (SecondaryCenter),
            };

        }

        /// <summary>
        /// Gives both custom view markers the same transform. Its origin is the cut corner half a
        /// width along right and half a height along up from the center. All three axes are scaled
        /// by CutTextureWidth. The third axis is Up x Right and the second is Right x (Up x Right),
        /// so the frame follows the current cut orientation.
        /// </summary>
        public void UpdateCustomViewMarkers()
        {
            // Only the direction vectors are checked here; SecondaryCenter is used as it is.
            if (SecondaryDirectionRight.isNaN_Or_Infinity || SecondaryNormal.isNaN_Or_Infinity || SecondaryDirectionUp.isNaN_Or_Infinity)
            {
                return;
            }

            // Common multiplier on all three marker axes; at 1, a cut width of 40 gives each axis
            // 40 times the length of its direction vector.
            double distanceOfMarkerFromCenter = 1;

            // need opposite direction here
            var newX = SecondaryDirectionUp.Cross(SecondaryDirectionRight);

            // Each marker is optional, and a null one is skipped on its own without affecting the
            // other.
            if (this.customViewMarker != null)
            {
                this.customViewMarker.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                    SecondaryDirectionRight * CutTextureWidth * distanceOfMarkerFromCenter,
                    SecondaryDirectionRight.Cross(newX) * CutTextureWidth * distanceOfMarkerFromCenter,
                    newX * CutTextureWidth * distanceOfMarkerFromCenter,
                    SecondaryCenter + SecondaryDirectionRight * CutTextureWidth * 0.5 + SecondaryDirectionUp * CutTextureHeight * 0.5
                    );
            }

            // Same transform as the primary marker, so the two markers always coincide.
            if (this.customViewMarkerSecondary != null)
            {
                this.customViewMarkerSecondary.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                    SecondaryDirectionRight * CutTextureWidth * distanceOfMarkerFromCenter,
                    SecondaryDirectionRight.Cross(newX) * CutTextureWidth * distanceOfMarkerFromCenter,
                    newX * CutTextureWidth * distanceOfMarkerFromCenter,
                    SecondaryCenter + SecondaryDirectionRight * CutTextureWidth * 0.5 + SecondaryDirectionUp * CutTextureHeight * 0.5
                    );
            }
        }

        /// <summary>
        /// Redraws the hint overlay for the given hint type. Outside panoramic mode it also syncs
        /// the orientation preview visibility. Without a scene, an overlay, a jaw or planning data
        /// it returns before touching anything, so even the preview visibility stays as it was.
        /// </summary>
        public void UpdateManipulationHintsAndOrientationPreview(ManipulationHintType hintType)
        {
            if (SceneSecondary == null || SceneSecondaryCanvasOverlay == null || Jaw == null || Jaw.ImplantPlanningData == null) { return; }

            if (!IsPanoramic)
            {
                OrientationPreviewDicomObject.Visible = ActivateOrientationPreview;
            }

            // The clear runs before the None check, so passing None is how existing hints are
            // removed.
            SceneSecondaryCanvasOverlay.ClearAllWithTag(ImplantPlanningLayers.ManipulationHint);

            if (hintType == ManipulationHintType.None)
            {
                return;
            }

            // Arrow tips sit 0.475 of the full cut size away from the center, just inside the edge
            // at 0.5. Example: with a height of 40 the tip is 19 units from the center, while the
            // edge is at 20.
            const double secondaryCenterToTextureSideFactor = 0.475; // has to be little smaller than 0.5, so that the arrows are visible

            switch (hintType)
            {
                // Arrow size is 10% of the smaller cut side, so a 30 x 40 cut gives 3. Each corner
                // arrow points outward along the normalized diagonal up±right.
                case ManipulationHintType.SideScrollingArrows:
                    // 2 little arrows on each side of the texture in UP and DOWN direction (we should always be able to scroll sc in these two directions)
                    double arrowScale = Math.Min(CutTextureHeight, CutTextureWidth) * 0.1;
                    // View types outside SideScrollingLimited always get all four arrows. Limited
                    // types ask for each corner separately whether the cut can still move there.
                    if (!ImplantPlanningViewTypeCollection.SideScrollingLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.UpLeft))
                    {
                        // arrow to the upper left
                        DrawManipulationOrScrollingArrow(SecondaryCenter + SecondaryDirectionUp * CutTextureHeight * secondaryCenterToTextureSideFactor - SecondaryDirectionRight * CutTextureWidth * secondaryCenterToTextureSideFactor, (SecondaryDirectionUp - SecondaryDirectionRight).GetNormalized(), arrowScale, true);
                    }

                    if (!ImplantPlanningViewTypeCollection.SideScrollingLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.UpRight))
                    {
                        // arrow to the upper right
                        DrawManipulationOrScrollingArrow(SecondaryCenter + SecondaryDirectionUp * CutTextureHeight * secondaryCenterToTextureSideFactor + SecondaryDirectionRight * CutTextureWidth * secondaryCenterToTextureSideFactor, (SecondaryDirectionUp + SecondaryDirectionRight).GetNormalized(), arrowScale, true);
                    }

                    if (!ImplantPlanningViewTypeCollection.SideScrollingLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.DownLeft))
                    {
                        // arrow to the lower left
                        DrawManipulationOrScrollingArrow(SecondaryCenter - SecondaryDirectionUp * CutTextureHeight * secondaryCenterToTextureSideFactor - SecondaryDirectionRight * CutTextureWidth * secondaryCenterToTextureSideFactor, (-SecondaryDirectionUp - SecondaryDirectionRight).GetNormalized(), arrowScale, true);
                    }

                    if (!ImplantPlanningViewTypeCollection.SideScrollingLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.DownRight))
                    {
                        // arrow to the lower right
                        DrawManipulationOrScrollingArrow(SecondaryCenter - SecondaryDirectionUp * CutTextureHeight * secondaryCenterToTextureSideFactor + SecondaryDirectionRight * CutTextureWidth * secondaryCenterToTextureSideFactor, (-SecondaryDirectionUp + SecondaryDirectionRight).GetNormalized(), arrowScale, true);
                    }

                    break;
                // The axis is right for LeftRight and RightLeft, and up otherwise; the length used
                // for placement and size is the cut width or height to match. Example: LeftRight
                // with a width of 40 puts tips at ±19 along right, with an arrow size of 4.
                case ManipulationHintType.ManipulationArrows:
                    // 2 sided manipulation arrows on the top/bottom or left/right in the given direction

                    double manipulationLenght = ManipulationDirection == ImplantPlanningViewManipulationDirection.LeftRight || ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft ? CutTextureWidth : CutTextureHeight;
                    // Offset from the center to the tip of the positive arrow; the negative arrow
                    // uses the mirrored offset.
                    Vec3 pointingPosition = (ManipulationDirection == ImplantPlanningViewManipulationDirection.LeftRight || ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft ? SecondaryDirectionRight : SecondaryDirectionUp) * manipulationLenght * secondaryCenterToTextureSideFactor;
                    double arrowSize = manipulationLenght * 0.1;
                    Vec3 arrowDirection = ManipulationDirection == ImplantPlanningViewManipulationDirection.LeftRight || ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft ? SecondaryDirectionRight : SecondaryDirectionUp;

                    // The positive-side arrow sits at +pointingPosition and points along
                    // +arrowDirection. For limited view types it is drawn only while movement
                    // toward UpOrLeft is still allowed.
                    if (!ImplantPlanningViewTypeCollection.ManipulationLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.UpOrLeft))
                    {
                        // arrow pointing up ("up" for the SecondaryCenterTextureOrNonTextureViewTypes and "left" for the other ones) 
                        DrawManipulationOrScrollingArrow(SecondaryCenter + pointingPosition, arrowDirection, arrowSize, false);
                    }

                    // The mirror arrow at -pointingPosition, pointing along -arrowDirection, is
                    // gated by DownOrRight.
                    if (!ImplantPlanningViewTypeCollection.ManipulationLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.DownOrRight))
                    {
                        // arrow pointing down ("down" for the SecondaryCenterTextureOrNonTextureViewTypes and "right" for the other ones) 
                        DrawManipulationOrScrollingArrow(SecondaryCenter - pointingPosition, -arrowDirection, arrowSize, false);
                    }
                    break;

                case ManipulationHintType.StopSign:
                    DrawManipulationHintStopSign();
                    break;
                default:
                    // An unknown hint type throws only while a debugger is attached; otherwise the
                    // hint layer simply stays empty.
                    if (Debugger.IsAttached) { throw new Exception("Unknown manipulation hint type: " + hintType.ToString()); }
                    break;
            }
        }

        /// <summary>
        /// Outlines a 12-corner cross turned 45 degrees within the cut plane, using the diagonals
        /// up+right and right-up as its axes. Its size is 25% of the smaller cut side. Example: a
        /// smallest side of 40 gives a size of 10, an arm half-width of 1.5 and an arm length of 7,
        /// counted in multiples of the axis vectors.
        /// </summary>
        private void DrawManipulationHintStopSign()
        {
            // These diagonals are not normalized, so distances along them scale with their length.
            Vec3 axis1 = SecondaryDirectionUp + SecondaryDirectionRight;
            Vec3 axis2 = -SecondaryDirectionUp + SecondaryDirectionRight;

            float stopSignSize = (float)Math.Min(CutTextureHeight, CutTextureWidth) * 0.25f;
            double stopSignSmallWidth = stopSignSize * 0.15; // size of the small side of the cross
            double stopSignLargeWidth = stopSignSize * 0.7; // lenght of a side of the cross

            // The points go round the outline arm by arm, four per arm, so each consecutive pair
            // is one edge of the cross.
            Vec3[] crossCoordinates = new Vec3[]
            {
                SecondaryCenter +  (axis1 * stopSignSmallWidth) - (axis2 * stopSignSmallWidth),
                SecondaryCenter +  (axis1 * stopSignLargeWidth) - (axis2 * stopSignSmallWidth),
                SecondaryCenter +  (axis1 * stopSignLargeWidth) + (axis2 * stopSignSmallWidth),
                SecondaryCenter +  (axis1 * stopSignSmallWidth) + (axis2 * stopSignSmallWidth),

                SecondaryCenter +  (axis1 * stopSignSmallWidth) + (axis2 * stopSignLargeWidth),
                SecondaryCenter -  (axis1 * stopSignSmallWidth) + (axis2 * stopSignLargeWidth),
                SecondaryCenter -  (axis1 * stopSignSmallWidth) + (axis2 * stopSignSmallWidth),
                SecondaryCenter -  (axis1 * stopSignLargeWidth) + (axis2 * stopSignSmallWidth),

                SecondaryCenter -  (axis1 * stopSignLargeWidth) - (axis2 * stopSignSmallWidth),
                SecondaryCenter -  (axis1 * stopSignSmallWidth) - (axis2 * stopSignSmallWidth),
                SecondaryCenter -  (axis1 * stopSignSmallWidth) - (axis2 * stopSignLargeWidth),
                SecondaryCenter +  (axis1 * stopSignSmallWidth) - (axis2 * stopSignLargeWidth),
            };

            // The hint tag must be set before adding lines, so that the next call to
            // UpdateManipulationHintsAndOrientationPreview clears them.
            SceneSecondaryCanvasOverlay.SetTag(ImplantPlanningLayers.ManipulationHint);

            for (int i = 0; i < crossCoordinates.Length; i++)
            {
                // The modulo joins the last corner back to the first and closes the outline.
                SceneSecondaryCanvasOverlay.AddLine(crossCoordinates[i], crossCoordinates[(i + 1) % crossCoordinates.Length], ManipulationOrScrollingArrowAndStopSingColor, ManipulationOrScrollingArrowAndStopSignLineThickness);
            }
        }

        /// <summary>
        /// Builds a closed six-point chevron outline with its tip at pointingPosition, drawn on the
        /// hint layer. The lateral axis is ViewDirection x arrowDirection, normalized. It is
        /// perpendicular to both the view direction and the arrow, so the chevron's width runs
        /// across the arrow as seen on screen. Side-scrolling arrows use a longer, deeper shape
        /// than manipulation arrows.
        /// </summary>
        private void DrawManipulationOrScrollingArrow(Vec3 pointingPosition, Vec3 arrowDirection, double arrowSize, bool sideScrollingArrows)
        {
            // Invalid positions or directions and a non-positive size draw nothing.
            if (pointingPosition.isNaN_Or_Infinity || arrowDirection.isNaN_Or_Infinity || arrowSize <= 0 || SceneSecondaryCanvasOverlay == null) { return; }

            Vec3[] vertices = new Vec3[6];

            Vec3 lateralRotationAxis;

            Vec3 tmp = SceneSecondary.ViewDirection;
            tmp = tmp.Cross(arrowDirection);
            lateralRotationAxis = tmp.GetNormalized();

            // Side-scrolling shape, traced with size 2: the tip is at 0; the outer corners are 2
            // and 3.4 back along the arrow at ±2 laterally; the inner notch is 1.4 back on the
            // axis. The result is a thick chevron.
            if (sideScrollingArrows)
            {
                vertices[0] = pointingPosition; // (1) up right
                vertices[1] = pointingPosition - (arrowDirection * arrowSize) + (lateralRotationAxis * arrowSize); // (2)  
                vertices[2] = pointingPosition - (arrowDirection * 1.7 * arrowSize) + (lateralRotationAxis * arrowSize); // (2')
                vertices[3] = pointingPosition - (arrowDirection * 0.7 * arrowSize); // (3)
                vertices[4] = pointingPosition - (arrowDirection * 1.7 * arrowSize) - (lateralRotationAxis * arrowSize); // (4)
                vertices[5] = pointingPosition - (arrowDirection * arrowSize) - (lateralRotationAxis * arrowSize); // (4')
            }
            else
            {
                // Manipulation shape, traced with size 4: the tip is at 0; the outer corners are 2
                // and 4 back at ±4 laterally; the notch is 2 back. The band is thinner than the
                // side-scrolling one.
                vertices[0] = pointingPosition; // (1) up
                vertices[1] = pointingPosition + (lateralRotationAxis * arrowSize) - (arrowDirection * arrowSize * 0.5); // (2)
                vertices[2] = pointingPosition + (lateralRotationAxis * arrowSize) - (arrowDirection * arrowSize); // (2')
                vertices[3] = pointingPosition - (arrowDirection * arrowSize * 0.5); // (3)
                vertices[4] = pointingPosition - (lateralRotationAxis * arrowSize) - (arrowDirection * arrowSize); // (4)
                vertices[5] = pointingPosition - (lateralRotationAxis * arrowSize) - (arrowDirection * arrowSize * 0.5); // (4')
            }

            // Tagged like the stop sign, so the same ClearAllWithTag call removes arrows too.
            SceneSecondaryCanvasOverlay.SetTag(ImplantPlanningLayers.ManipulationHint);

            for (int i = 0; i < vertices.Length; i++)
            {
                SceneSecondaryCanvasOverlay.AddLine(vertices[i], vertices[(i + 1) % vertices.Length], ManipulationOrScrollingArrowAndStopSingColor, ManipulationOrScrollingArrowAndStopSignLineThickness);
            }
        }

        /// <summary>
        /// Tells whether the cut can still move in a direction, so that an arrow is shown only
        /// where movement is possible. The diagonal directions combine a height limit with a depth
        /// limit. UpOrLeft and DownOrRight depend on the view type. Missing jaw data, and any other
        /// direction, give false.
        /// </summary>
        private bool DrawingOfManipulationArrowAllowed(Direction direction)
        {
            if (Jaw == null || Jaw.ImplantPlanningData == null) { return false; }

            // A position within 0.1 of a limit counts as already at that limit, so the arrow
            // toward it is hidden.
            double tolerance = 0.1; // tolerance in mm at which the arrows are still drawn (needed to sometimes don't draw arrows around non ideal 0 positions)

            if (direction == Direction.DownLeft || direction == Direction.DownRight || direction == Direction.UpLeft || direction == Direction.UpRight)
            {
                // Half of the bounding box extent along the jaw's top axis. Scaled by
                // _limitingFactorSecondaryCenterHeightDistance, it becomes the height limit in
                // both directions.
                double maxExtentOfAnyToothPartInTheDirectionOfTheJawAxis = ImplantPlanningHelper.GetExtentOfBoxAlongDirection(DicomObject.BoundingBoxO, Jaw.ImplantPlanningData.JawAxisTop) * 0.5;

                // Panoramic views compare SecondaryCenter.z with ±PanoramaHeight/2; other views
                // compare SecondaryCenterHeightDistance with ±extent*factor. Example (panoramic,
                // height 30): notHigher holds while z > -14.9, and notLower while z < 14.9.
                bool notHigher = IsPanoramic ? SecondaryCenter.z > -PanoramaHeight * 0.5 + tolerance : maxExtentOfAnyToothPartInTheDirectionOfTheJawAxis * _limitingFactorSecondaryCenterHeightDistance > SecondaryCenterHeightDistance + tolerance;
                bool notLower = IsPanoramic ? SecondaryCenter.z < PanoramaHeight * 0.5 - tolerance : maxExtentOfAnyToothPartInTheDirectionOfTheJawAxis * -_limitingFactorSecondaryCenterHeightDistance < SecondaryCenterHeightDistance - tolerance;

                // Panoramic views use SecondaryCenter.x against ±PanoramaLength/2. Other views use
                // the distance to the jaw ridge against the minimum and maximum fields, and
                // InvertCutPlane swaps which limit goes with closer and further.
                bool notCloser = IsPanoramic ? SecondaryCenter.x < PanoramaLength * 0.5 - tolerance : (InvertCutPlane ? _minimumSecondaryCenterDistanceToJawRidge < SecondaryCenterDistanceToJawRidge - tolerance : _maximumSecondaryCenterDistanceToJawRidge > SecondaryCenterDistanceToJawRidge + tolerance);
                bool notFurther = IsPanoramic ? SecondaryCenter.x > -PanoramaLength * 0.5 + tolerance : (InvertCutPlane ? _maximumSecondaryCenterDistanceToJawRidge > SecondaryCenterDistanceToJawRidge + tolerance : _minimumSecondaryCenterDistanceToJawRidge < SecondaryCenterDistanceToJawRidge - tolerance);

                // Each diagonal needs both its vertical flag and its horizontal flag to hold.
                switch (direction)
                {
                    case Direction.UpLeft:
                        return (notHigher && notCloser);
                    case Direction.UpRight:
                        return (notHigher && notFurther);
                    case Direction.DownLeft:
                        return (notLower && notCloser);
                    case Direction.DownRight:
                        return (notLower && notFurther);
                    default:
                        return false;
                }
            }
            else if (direction == Direction.UpOrLeft || direction == Direction.DownOrRight)
            {
                switch (ImplantPlanningViewType)
                {
                    case ImplantPlanningViewType.ImplantAxial:
                        if (ImplantToothPart != null)
                        {
                            // Signed offset of the cut center from the implant center along the
                            // jaw's top axis, kept within ±_ImplantAxialCutPlaneDistanceTolerance
                            // minus the 0.1 margin. Example with a limit of 5: an offset of 4.95
                            // gives 5.05, which is not < 5, so the up arrow is hidden.
                            bool notUp = SecondaryCenter.Dot(Jaw.ImplantPlanningData.JawAxisTop) - ImplantToothPart.GetCenter().Dot(Jaw.ImplantPlanningData.JawAxisTop) + tolerance < _ImplantAxialCutPlaneDistanceTolerance;
                            bool notDown = SecondaryCenter.Dot(Jaw.ImplantPlanningData.JawAxisTop) - ImplantToothPart.GetCenter().Dot(Jaw.ImplantPlanningData.JawAxisTop) - tolerance > -_ImplantAxialCutPlaneDistanceTolerance;

                            return direction == Direction.UpOrLeft ? notUp : notDown;
                        }
                        else
                        {
                            // A missing implant part throws only under a debugger; otherwise no
                            // arrow is drawn.
                            if (Debugger.IsAttached) { throw new Exception("ImplantToothPart was null while trying to find out if drawing of manipulation arrow is allowed."); }
                            return false;
                        }
                    case ImplantPlanningViewType.SplineCut:
                    case ImplantPlanningViewType.SplineTangent:
                        // CutTexturePosition is compared with the ends 0 and 1 and no tolerance,
                        // so an arrow disappears only exactly at an end.
                        return direction == Direction.UpOrLeft ? CutTexturePosition < 1 : CutTexturePosition > 0;
                    case ImplantPlanningViewType.Panorama:
                        // The panorama depth position y must stay inside ±PanoramaThickness/2,
                        // shrunk by the tolerance.
                        return direction == Direction.UpOrLeft ? SecondaryCenter.y < Jaw.ImplantPlanningData.PanoramaThickness * 0.5 - tolerance : SecondaryCenter.y > -Jaw.ImplantPlanningData.PanoramaThickness * 0.5 + tolerance;
                    case ImplantPlanningViewType.Side:
                        // Aligned views test movement by a signed tolerance. Front uses the
                        // opposite signs from Side and Top for the same arrow.
                        return direction == Direction.UpOrLeft ? IsMovementAlongDirectionAllowedForAlignedView(-_movementToleranceForAlignedView) : IsMovementAlongDirectionAllowedForAlignedView(_movementToleranceForAlignedView);
                    case ImplantPlanningViewType.Front:
                        return direction == Direction.UpOrLeft ? IsMovementAlongDirectionAllowedForAlignedView(_movementToleranceForAlignedView) : IsMovementAlongDirectionAllowedForAlignedView(-_movementToleranceForAlignedView);
                    case ImplantPlanningViewType.Top:
                        return direction == Direction.UpOrLeft ? IsMovementAlongDirectionAllowedForAlignedView(-_movementToleranceForAlignedView) : IsMovementAlongDirectionAllowedForAlignedView(_movementToleranceForAlignedView);
                    default:
                        return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Redraws direction lines for each visible implant in the secondary scene. An implant is
        /// drawn only if it maps to a primary PlanningImplant that is not disposed and has a
        /// visible direction object; the cut texture and jaw data must also exist. Panoramic views
        /// are skipped before anything is cleared, so their canvas keeps whatever it had.
        /// </summary>
        public void UpdateImplantDirections()
        {
            if (IsPanoramic) { return; }

            // Old direction lines are cleared even if no implant qualifies this time.
            SceneSecondaryCanvas.ClearAllWithTag(ImplantPlanningLayers.ImplantDirections);

            foreach (ViewerObject viewerObject in SceneSecondary.ViewerObjects)
            {
                if (GetPrimary(viewerObject) is PlanningImplant implant && !implant.IsDisposedViewerObject && CutTextureObject != null && Jaw != null && Jaw.ImplantPlanningData != null
                    && Jaw.ImplantPlanningData.ImplantDirectionObjects.ContainsKey(implant) && Jaw.ImplantPlanningData.ImplantDirectionObjects[implant] != null && Jaw.ImplantPlanningData.ImplantDirectionObjects[implant].Visible)
                {
                    // in outlining mode only implants that touch the cut texture get their directions drawn
                    if (Draw3DObjectInOutliningMode(implant) && !implant.BoundingBoxO.Intersect(CutTextureObject.BoundingBoxO))
                    {
                        continue;
                    }

                    SceneSecondaryCanvas.SetTag(ImplantPlanningLayers.ImplantDirections);

                    // Debug mode turns on both extra direction sets. Marker directions are also
                    // limited to the ImplantAxial view.
                    bool drawProstheticConnectionDirections = ApplicationSettingsProviderImplantPlanning.Instance.AlsoDrawImplantProstheticConnectionDirectionsInSecondaryViews || Config.ApplicationSettings.ImplantPlanningDebugMode;
                    bool drawMarkerDirections = ImplantPlanningViewType == ImplantPlanningViewType.ImplantAxial && (ApplicationSettingsProviderImplantPlanning.Instance.AlsoDrawImplantMarkerDirections || Config.ApplicationSettings.ImplantPlanningDebugMode);

                    ImplantPlanningHelper.GetImplantDirectionsForImplant(implant, drawProstheticConnectionDirections, drawMarkerDirections).ForEach(id =>
                    {
                        SceneSecondaryCanvas.AddLine(id.Start, id.End, id.DirectionColor, OutlineThickness);
                    });
                }
            }

            // Requests a redraw so the new lines appear without waiting for another scene change.
            SceneSecondary.EnforceDrawSoon();
        }

        /// <summary>
        /// Debug aid, active only in panoramic debug mode. It clears the panorama debug layer and,
        /// when asked, draws the panorama volume as a red wireframe on the primary canvas. Each
        /// point is passed through GetPrimaryCoordinate, and the length is split into 30 pieces so
        /// that every piece is mapped separately.
        /// </summary>
        private void Debug_Panorama_ToggleMappedPanoramaBox(bool trueDrawFalseHide)
        {

            if (IsPanoramic && Config.ApplicationSettings.ImplantPlanningDebugMode)
            {
                ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(ImplantPlanningLayers.PanoramaDebugLayer);
                if (trueDrawFalseHide)
                {
                    ImplantPlanningHelper.ScenePrimaryCanvas.SetTag(ImplantPlanningLayers.PanoramaDebugLayer);
                    // Start corner at x = -L/2, y = +T/2, z = -H/2. The box runs -T along y and +H
                    // along z from there.
                    Vec3 left = new Vec3(-PanoramaLength * 0.5, Jaw.ImplantPlanningData.PanoramaThickness * 0.5, -PanoramaHeight * 0.5);
                    const int subdivisions = 30;
                    // Example: a panorama length of 60 gives segments 2 units long.
                    var gapWidth = PanoramaLength / subdivisions;

                    for (int z = 0; z < subdivisions; z++)
                    {

                        var a = left + Vec3.AxisX * z * gapWidth;
                        var b = left + Vec3.AxisX * (z + 1) * gapWidth;

                        // End caps, four edges each, are drawn only at the first and last
                        // segments.
                        if (z == 0)
                        {
                            ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a), GetPrimaryCoordinate(a - (Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness)), Color.Red, 2);
                            ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a), GetPrimaryCoordinate(a + (Vec3.AxisZ * PanoramaHeight)), Color.Red, 2);
                            ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(a - (Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness)), Color.Red, 2);
                            ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(a + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);
                        }
                        else if (z == subdivisions - 1)
                        {
                            ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(b), GetPrimaryCoordinate(b - (Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness)), Color.Red, 2);
                            ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(b), GetPrimaryCoordinate(b + (Vec3.AxisZ * PanoramaHeight)), Color.Red, 2);
                            ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(b - (Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness)), Color.Red, 2);
                            ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(b + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);
                        }

                        // Every segment adds its four long edges, joining the box from end to end.
                        ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a), GetPrimaryCoordinate(b), Color.Red, 2);
                        ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(b + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);
                        ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness), GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness), Color.Red, 2);
                        ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);
                    }
                }
                // The redraw request also runs when hiding, so cleared lines vanish at once.
                ScenePrimary.EnforceDrawSoon();
            }
        }

        /// <summary>
        /// Maps the cut window to normalized [0,1] bounds of the panorama image, where center x and
        /// z range over ±length/2 and ±height/2. Example: a length of 100, a cut width of 20 and x
        /// = 0 give xMin = (0 + 40)/100 = 0.4 and xMax = 0.6.
        /// </summary>
        private void UpdateDicomObjectBoundsXRayPanorama()
        {
            if (!IsPanoramic || DicomObject == null || SecondaryCenter.isNaN_Or_Infinity || double.IsNaN(CutTextureHeight) || double.IsNaN(CutTextureWidth) || double.IsNaN(PanoramaHeight) || double.IsNaN(PanoramaLength)) { return; }

            double xMin = (SecondaryCenter.x + (PanoramaLength - CutTextureWidth) * 0.5) / PanoramaLength;
            double xMax = (SecondaryCenter.x + (PanoramaLength + CutTextureWidth) * 0.5) / PanoramaLength;
            double yMin = (SecondaryCenter.z + (PanoramaHeight - CutTextureHeight) * 0.5) / PanoramaHeight;
            double yMax = (SecondaryCenter.z + (PanoramaHeight + CutTextureHeight) * 0.5) / PanoramaHeight;

            // Clamping trims a window that extends past an edge of the panorama.
            xMin = ImplantPlanningHelper.ClampValue(xMin, 0, 1);
            xMax = ImplantPlanningHelper.ClampValue(xMax, 0, 1);
            yMin = ImplantPlanningHelper.ClampValue(yMin, 0, 1);
            yMax = ImplantPlanningHelper.ClampValue(yMax, 0, 1);

            // An inverted range throws under a debugger; otherwise the bounds reset to the whole
            // image.
            if (xMin > xMax || yMin > yMax)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Invalid bounds for panorama dicom object.");
                }

                xMin = 0;
                xMax = 1;
                yMin = 0;
                yMax = 1;
            }

            // The middle component always spans 0..1, and the vertical range goes into the third
            // component.
            DicomObject.Bounds = new ABox3(new Vec3(xMin, 0, yMin), new Vec3(xMax, 1, yMax));
        }

        /// <summary>
        /// For every tooth part in the secondary scene, except the V and L markers and types
        /// outside the drawable set, picks either the intersection-line outline effect or a 3D
        /// effect. In 3D, parts take their opacity from the primary object, and teeth get a clip
        /// cap. Sleeves take their colour from the primary tooth's surgical guide configuration.
        /// The view refreshes once after all parts are updated.
        /// </summary>
        public void UpdateOutliningRenderEffect()
        {
            if (SceneSecondary == null) { return; }

            // Declared outside the loop, so a sleeve without a configuration keeps the colour set
            // by an earlier sleeve.
            Color? jawCutColor = default;

            // toothParts, jawParticals
            foreach (ViewerObject viewerObject in SceneSecondary.ViewerObjects)
            {
                if (!(viewerObject is ToothPart viewerObjectTP)) { continue; }

                if (viewerObjectTP.PartType == ToothPartType.MarkerV || viewerObjectTP.PartType == ToothPartType.MarkerL)
                {
                    continue;
                }

                if (viewerObjectTP is ToothPart tp && ToothPartTypeCollection.DrawableAs3dOrOutliningInSecondaryViews.Contains(tp.PartType))
                {
                    if (tp.PartType == ToothPartType.SurgicalGuideSleeve)
                    {
                        if (GetPrimary(tp) is ToothPart primary && primary.Tooth != null && primary.Tooth.SurgicalGuideConfiguration != null && primary.Tooth.SurgicalGuideConfiguration.Sleeve != null)
                        {
                            jawCutColor = primary.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor;
                            // An empty or missing sleeve colour falls back to the configured
                            // secondary-view sleeve colour.
                            ChangeSecondaryToothPartColor(primary, jawCutColor.HasValue && !jawCutColor.Value.IsEmpty ? jawCutColor : Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor"));
                        }
                    }

                    // this bool is used to determine, if a toothPart should be drawn in a secondary view in outlining mode or true 3d mode
                    bool draw3dObjectInOutliningMode = Draw3DObjectInOutliningMode(tp);

                    if (draw3dObjectInOutliningMode)
                    {
                        // Outlined parts are forced fully opaque so the intersection lines stay
                        // visible.
                        tp.Opacity = 1;
                        tp.SetRenderEffect("IntersectionLine");

                    }
                    else
                    {
                        // set opacity from main/primary scene
                        if (GetPrimary(tp) != null)
                        {
                            // GetPrimary is called again here; without a primary the part's
                            // current opacity stays.
                            tp.Opacity = GetPrimary(tp).Opacity;
                        }
                        tp.RenderDepthOffset = 0;

                        switch (tp.PartType)
                        {


                            case ToothPartType.ToothLeft:
                            case ToothPartType.ToothRight:
                                tp.SetRenderEffect("ClipCap");
                                break;
                            case ToothPartType.SurgicalGuideSleeve:

                                // In panoramic cut visualization modes a sleeve keeps its current
                                // render effect.
                                if (PanoramicCutViewVisualizationModes.Contains(this.DicomVisualizationMode))
                                {
                                    break;
                                }
                                // Uses the colour from the most recent sleeve configuration, which
                                // may be null.
                                ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(tp, jawCutColor);
                                break;
                            default:
                                tp.SetRenderEffect(null);
                                break;

                        }
                    }
                }
            }



            // The single refresh after the loop applies every change at once.
            UpdateView(true);

        }

        /// <summary>
        /// Sets line thickness for parts drawn as outlines. Aid areas and sleeves get the bigger
        /// thickness. Panoramic register types are set afterwards, so they end up with the normal
        /// thickness even when an earlier check gave them the bigger one.
        /// </summary>
        private void UpdateOutlineThickness(ToothPart tp)
        {
            if (tp == null) { return; }

            // The casts need these collections to be List<ToothPartType> at runtime; any other
            // type throws InvalidCastException.
            if (ToothPartTypeCollection.DrawableAs3dOrOutliningInSecondaryViews.Contains(tp.PartType) || ((List<ToothPartType>)ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews).Contains(tp.PartType))
            {
                if (tp.PartType == ToothPartType.ImplantBaseAidArea || tp.PartType == ToothPartType.SurgicalGuideSleeve)
                {
                    tp.LineThickness = OutlineThicknessBigger;
                }
                else
                {
                    tp.LineThickness = OutlineThickness;
                }
            }
            if (IsPanoramic && ((List<ToothPartType>)ToothPartTypeCollection.RegisterOntoTheseInRegisterDicomProcessor).Contains(tp.PartType))
            {
                tp.LineThickness = OutlineThickness;
            }
        }

    }
}
