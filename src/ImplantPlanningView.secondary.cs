/*
 * Keeps the secondary cut view's overlays and rendering state in step with the cut plane described
 * by SecondaryCenter, SecondaryDirectionRight, SecondaryDirectionUp, CutTextureWidth and
 * CutTextureHeight. The scale and grid settings, the view markers and the panorama DICOM bounds
 * are recomputed from these values. Hint arrows or a stop sign are drawn into the overlay under
 * tag 33, implant direction lines under tag 1, and a debug panorama box on the primary canvas
 * under tag -2. Each drawing routine clears its own tag first and sets it again before adding
 * lines, so that a redraw replaces earlier lines instead of piling up on them. Whether an arrow is
 * shown depends on DrawingOfManipulationArrowAllowed, which checks the bounding box or limits
 * specific to the view type.
 */
using DentalData;
using DentalData.ImplantPlanning;

using GalaSoft.MvvmLight.Messaging;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using DentalBaseDotNet;

namespace DentalHelperLib
{
   public partial class ImplantPlanningView : UserControl
   {
      /// <summary>
      /// Projects the cut plane's center and unit steps along its right and up axes into screen
      /// space. The on-screen lengths of those steps become the pixel-per-mm values for the scale.
      /// Example: if the center lands at (100,100) and center+right lands at (104,100),
      /// horizontalPixelPerMm is 4; with CutTextureWidth 50, maxScaleWidth is (int)200 - 1 = 199.
      /// </summary>
      private void UpdateScale()
      {
         // A NaN or infinite axis would turn every projected point below into NaN, so the scale is
         // left unchanged until the plane is fully defined.
         if ( IsPanoramic || SceneSecondary == null || _secondaryViewControl == null || !_drawScale || SecondaryCenter.isNaN_Or_Infinity || SecondaryDirectionRight.isNaN_Or_Infinity || SecondaryDirectionUp.isNaN_Or_Infinity ) return;

         Matrix4 transformation = SceneSecondary.ScreenMatrix;
         Vec3 a = transformation * SecondaryCenter;
         Vec3 b = transformation * (SecondaryCenter + SecondaryDirectionRight);
         Vec3 c = transformation * (SecondaryCenter + SecondaryDirectionUp);
         double horizontalPixelPerMm = (b - a).GetLength();
         double verticalPixelPerMm = (c - a).GetLength();
         int maxScaleWidth = (int)(CutTextureWidth * horizontalPixelPerMm) - 1;
         int maxScaleHeight = (int)(CutTextureHeight * verticalPixelPerMm);
         int fontSize = 8;


         ScaleSettings scaleSettings = new ScaleSettings();

         scaleSettings.AutoLayout = false;
         scaleSettings.Enabled = true;
         scaleSettings.GridEnabled = ShowGrid;
         scaleSettings.AdaptiveGrid = false;
         scaleSettings.DrawInForeground = false;
         scaleSettings.FontSize = fontSize;
         scaleSettings.HorizontalPixelPerMm = horizontalPixelPerMm;
         scaleSettings.VerticalPixelPerMm = verticalPixelPerMm;
         // Picks which corner the scale is anchored to. Unflipped, the factor 0.5 gives center -
         // up*H/2 - right*W/2, the corner at low up and low right; flipped, -0.5 moves it to the
         // opposite corner.
         double flippedMultiplicator = IsFlipped ? -0.5 : 0.5;
         scaleSettings.ScalePosition = transformation * (SecondaryCenter - SecondaryDirectionUp * CutTextureHeight * flippedMultiplicator - SecondaryDirectionRight * CutTextureWidth * flippedMultiplicator);
         scaleSettings.MaxScaleWidth = maxScaleWidth;
         scaleSettings.MaxScaleHeight = maxScaleHeight;
         // The grid is anchored at the projected plane center, so the grid lines pass through it.
         scaleSettings.GridOrigin = transformation * (SecondaryCenter);

         SceneSecondary.ScaleSettings = scaleSettings;
      }

      /// <summary>
      /// Both markers get the same world matrix. Its axes are right, right x (up x right) and up x
      /// right, each scaled by CutTextureWidth, and its origin is moved half a width along right
      /// and half a height along up from SecondaryCenter. The method returns early while any axis
      /// is NaN or infinite.
      /// </summary>
      public void UpdateCustomViewMarkers()
      {
         if ( SecondaryDirectionRight.isNaN_Or_Infinity || SecondaryNormal.isNaN_Or_Infinity || SecondaryDirectionUp.isNaN_Or_Infinity ) return;
         double defaultLineThickness = 1;

         // up x right is perpendicular to the cut plane and serves as the marker's third axis.
         Vec3 extrudeDirection = SecondaryDirectionUp.Cross(SecondaryDirectionRight);

         if ( customViewMarker != null )
            customViewMarker.MatrixToWorld =
               Matrix4.TransformationToCoordinateSystem(
                  SecondaryDirectionRight * CutTextureWidth * defaultLineThickness,
                  SecondaryDirectionRight.Cross(extrudeDirection) * CutTextureWidth * defaultLineThickness,
                  extrudeDirection * CutTextureWidth * defaultLineThickness,
                  SecondaryCenter + SecondaryDirectionRight * CutTextureWidth * 0.5 + SecondaryDirectionUp * CutTextureHeight * 0.5
               );

         if ( customViewMarkerSecondary != null )
         {
            customViewMarkerSecondary.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
               SecondaryDirectionRight * CutTextureWidth * defaultLineThickness,
               SecondaryDirectionRight.Cross(extrudeDirection) * CutTextureWidth * defaultLineThickness,
               extrudeDirection * CutTextureWidth * defaultLineThickness,
               SecondaryCenter + SecondaryDirectionRight * CutTextureWidth * 0.5 + SecondaryDirectionUp * CutTextureHeight * 0.5
            );
         }

      }

      /// <summary>
      /// Rebuilds the hint overlay for the secondary view. The tag 33 lines are always cleared, so
      /// passing None just erases the current hints. Arrow tips sit at 0.475 of the full extent
      /// from the center, just inside the edge at 0.5. With a width of 40, a tip is 19 from the
      /// center and the edge is 20.
      /// </summary>
      public void UpdateManipulationHintsAndOrientationPreview( ManipulationHintType hintType )
      {
         if ( SceneSecondary == null || SceneSecondaryCanvasOverlay == null || Jaw == null || Jaw.ImplantPlanningData == null ) return;

         // The orientation preview is switched only outside the panoramic view.
         if ( !IsPanoramic )
            OrientationPreviewDicomObject.Visible = ActivateOrientationPreview;

         SceneSecondaryCanvasOverlay.ClearAllWithTag(33);

         if ( hintType == ManipulationHintType.None ) return;

         double tagLength = 0.475;
         switch ( hintType )
         {
            case ManipulationHintType.SideScrollingArrows:
               // Arrow size is 10% of the smaller cut dimension; for 40 x 30 that gives 3.
               double sideScrollingArrowLength = Math.Min(CutTextureHeight, CutTextureWidth) * 0.1;

               // Each diagonal arrow is drawn unconditionally unless the view type is in
               // SideScrollingLimited. In that case it is drawn only when movement is possible
               // along both of its component axes.
               if ( !ImplantPlanningViewTypeCollection.SideScrollingLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.UpLeft) )
                  DrawManipulationOrScrollingArrow(SecondaryCenter + SecondaryDirectionUp * CutTextureHeight * tagLength - SecondaryDirectionRight * CutTextureWidth * tagLength, (SecondaryDirectionUp - SecondaryDirectionRight).GetNormalized(), sideScrollingArrowLength, true);
               if ( !ImplantPlanningViewTypeCollection.SideScrollingLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.UpRight) )
                  DrawManipulationOrScrollingArrow(SecondaryCenter + SecondaryDirectionUp * CutTextureHeight * tagLength + SecondaryDirectionRight * CutTextureWidth * tagLength, (SecondaryDirectionUp + SecondaryDirectionRight).GetNormalized(), sideScrollingArrowLength, true);
               if ( !ImplantPlanningViewTypeCollection.SideScrollingLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.DownLeft) )
                  DrawManipulationOrScrollingArrow(SecondaryCenter - SecondaryDirectionUp * CutTextureHeight * tagLength - SecondaryDirectionRight * CutTextureWidth * tagLength, (-SecondaryDirectionUp - SecondaryDirectionRight).GetNormalized(), sideScrollingArrowLength, true);
               if ( !ImplantPlanningViewTypeCollection.SideScrollingLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.DownRight) )
                  DrawManipulationOrScrollingArrow(SecondaryCenter - SecondaryDirectionUp * CutTextureHeight * tagLength + SecondaryDirectionRight * CutTextureWidth * tagLength, (-SecondaryDirectionUp + SecondaryDirectionRight).GetNormalized(), sideScrollingArrowLength, true);
               break;
            case ManipulationHintType.ManipulationArrows:
               // Left/right manipulation uses the width and the right axis, and any other
               // direction uses the height and the up axis. With a height of 30, the tips are
               // 14.25 from the center and the arrows are 3 long.
               double arrowTagLength = ( ManipulationDirection == ImplantPlanningViewManipulationDirection.LeftRight || ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft ? CutTextureWidth : CutTextureHeight);
               Vec3 arrowDirection = ( ManipulationDirection == ImplantPlanningViewManipulationDirection.LeftRight || ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft ? SecondaryDirectionRight : SecondaryDirectionUp) * arrowTagLength * tagLength;
               double arrowSize = (arrowTagLength) * 0.1;
               Vec3 moveDirection = ( ManipulationDirection == ImplantPlanningViewManipulationDirection.LeftRight || ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft ? SecondaryDirectionRight : SecondaryDirectionUp);

               // The arrow on the positive side of the axis is gated by UpOrLeft, and the arrow on
               // the negative side, which points back, by DownOrRight.
               if ( !ImplantPlanningViewTypeCollection.ManipulationLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.UpOrLeft) )
                  DrawManipulationOrScrollingArrow(SecondaryCenter + arrowDirection, moveDirection, arrowSize, false);
               if ( !ImplantPlanningViewTypeCollection.ManipulationLimited.Contains(ImplantPlanningViewType) || DrawingOfManipulationArrowAllowed(Direction.DownOrRight) )
                  DrawManipulationOrScrollingArrow(SecondaryCenter - arrowDirection, -moveDirection, arrowSize, false);
               break;

            case ManipulationHintType.StopSign:
               DrawManipulationHintStopSign();
               break;

            default:
               // An unknown hint type throws only while a debugger is attached; otherwise nothing
               // is drawn.
               if ( Debugger.IsAttached ) throw new Exception("Unknown manipulation hint type: " + hintType.ToString());
               break;
         }
      }

      /// <summary>
      /// Draws a cross turned 45 degrees, as a closed 12-point outline centered on SecondaryCenter.
      /// Its arms run along the diagonals up+right and right-up.
      /// </summary>
      private void DrawManipulationHintStopSign()
      {
         Vec3 upVector = SecondaryDirectionUp + SecondaryDirectionRight;
         Vec3 rightVector = -SecondaryDirectionUp + SecondaryDirectionRight;
         // Sizes derive from a quarter of the smaller cut dimension. With a minimum of 40,
         // scaleValue is 10, so arms are 1.5 wide (innerTag) and reach 7 (outerTag) along each
         // diagonal vector.
         float scaleValue =  (float)Math.Min(CutTextureHeight, CutTextureWidth) * 0.25f ;
         double innerTag = scaleValue * 0.15;
         double outerTag = scaleValue * 0.7;

         // Compute the 12 points of the stop sign;

         Vec3[] points = new Vec3[12];
         // Points go around the outline in order, three per arm: an inner corner, then the two
         // outer corners. This order lets consecutive points be joined directly.
         points[0] = SecondaryCenter + upVector * innerTag - rightVector * innerTag;
         points[1] = SecondaryCenter + upVector * outerTag - rightVector * innerTag;
         points[2] = SecondaryCenter + upVector * outerTag + rightVector * innerTag;
         points[3] = SecondaryCenter + upVector * innerTag + rightVector * innerTag;
         points[4] = SecondaryCenter + upVector * innerTag + rightVector * outerTag;
         points[5] = SecondaryCenter - upVector * innerTag + rightVector * outerTag;
         points[6] = SecondaryCenter - upVector * innerTag + rightVector * innerTag;
         points[7] = SecondaryCenter - upVector * outerTag + rightVector * innerTag;
         points[8] = SecondaryCenter - upVector * outerTag - rightVector * innerTag;
         points[9] = SecondaryCenter - upVector * innerTag - rightVector * innerTag;
         points[10] = SecondaryCenter - upVector * innerTag - rightVector * outerTag;
         points[11] = SecondaryCenter + upVector * innerTag - rightVector * outerTag;


         // draw i with line

         SceneSecondaryCanvasOverlay.SetTag(33);

         // The modulo joins the last point back to the first, closing the outline.
         for ( int i = 0; i < points.Length; i++ )
            SceneSecondaryCanvasOverlay.AddLine(points[i], points[(i + 1) % points.Length], ManipulationOrScrollingArrowAndStopSingColor, ManipulationOrScrollingArrowAndStopSignLineThickness);


      }

      /// <summary>
      /// Draws a six-point closed arrowhead outline whose tip is at pointingPosition and which
      /// opens backwards along arrowDirection. Degenerate input (NaN, infinite, non-positive size,
      /// or no overlay) draws nothing.
      /// </summary>
      private void DrawManipulationOrScrollingArrow(Vec3 pointingPosition, Vec3 arrowDirection, double arrowSize, bool sideScrollingArrows)
      {
         if ( pointingPosition.isNaN_Or_Infinity || arrowDirection.isNaN_Or_Infinity || arrowSize <= 0 || SceneSecondaryCanvasOverlay == null )
            return;

         Vec3[] points = new Vec3[6];

         Vec3 normalizedArrowDirectionRightOrthogonal; // ATTENTION: this has to be right or left orthogonal, doesn't matter which

         Vec3 viewDirection = SceneSecondary.ViewDirection;

         // Crossing with the view direction gives a sideways vector that lies in the screen plane,
         // so the arrow wings stay visible whatever the cut plane's orientation.
         normalizedArrowDirectionRightOrthogonal = viewDirection.Cross(arrowDirection);
         normalizedArrowDirectionRightOrthogonal = normalizedArrowDirectionRightOrthogonal.GetNormalized();

         if ( sideScrollingArrows )
         {
            // Scrolling arrow with arrowSize 3: the wings sit 3 back and 3 to each side, the rear
            // corners 5.1 back, and the notch 2.1 back on the axis.
            points[0] = pointingPosition;
            points[1] = pointingPosition - arrowDirection * arrowSize + normalizedArrowDirectionRightOrthogonal * arrowSize;
            points[2] = pointingPosition - arrowDirection * 1.7 * arrowSize + normalizedArrowDirectionRightOrthogonal * arrowSize;
            points[3] = pointingPosition - arrowDirection * 0.7 * arrowSize;
            points[4] = pointingPosition - arrowDirection * 1.7 * arrowSize - normalizedArrowDirectionRightOrthogonal * arrowSize;
            points[5] = pointingPosition - arrowDirection * arrowSize - normalizedArrowDirectionRightOrthogonal * arrowSize;
         }
         else
         {
            // Manipulation arrow with arrowSize 3: the wings run from 1.5 back to 3 back at 3 to
            // each side, and the notch is 1.5 back on the axis.
            points[0] = pointingPosition;
            points[1] = pointingPosition + normalizedArrowDirectionRightOrthogonal * arrowSize - arrowDirection * arrowSize * 0.5;
            points[2] = pointingPosition + normalizedArrowDirectionRightOrthogonal * arrowSize - arrowDirection * arrowSize;
            points[3] = pointingPosition - arrowDirection * arrowSize * 0.5;
            points[4] = pointingPosition - normalizedArrowDirectionRightOrthogonal * arrowSize - arrowDirection * arrowSize;
            points[5] = pointingPosition - normalizedArrowDirectionRightOrthogonal * arrowSize - arrowDirection * arrowSize * 0.5;
         }

         SceneSecondaryCanvasOverlay.SetTag(33);

         for ( int i = 0; i < points.Length; i++ )
            SceneSecondaryCanvasOverlay.AddLine(points[i], points[(i + 1) % points.Length], ManipulationOrScrollingArrowAndStopSingColor, ManipulationOrScrollingArrowAndStopSignLineThickness);
      }

      /// <summary>
      /// Tests whether the face of SecondaryBoundingBox in the given direction still lies ahead of
      /// a point one step past the center. Returns false for an empty box, undefined directions, an
      /// invalid plane or a NaN distance.
      /// </summary>
      private bool IsMovementAllowedInDirection(Vec3 direction)
      {
         if ( SecondaryBoundingBox.IsEmpty || !SecondaryDirectionsDefined ) return false;

         CPlane planeInDirection = SecondaryBoundingBox.GetPlane(direction);
         if ( !planeInDirection.IsValid ) return false;
         double comparingSizeForDirection = 1;
         // Starting the ray one step beyond the center requires at least that much room. With a
         // unit direction and a face 5 away, the distance is 4, so movement is allowed.
         double distance = planeInDirection.GetDistanceInRayDirection(SecondaryCenter + direction * comparingSizeForDirection, direction);
         return !double.IsNaN(distance) && distance > 0;
      }

      /// <summary>
      /// Decides whether a hint arrow for a direction should appear. Diagonal directions use the
      /// bounding-box test on both component axes. The single-axis directions use a limit specific
      /// to the current view type, and any view type not handled here gives false.
      /// </summary>
      private bool DrawingOfManipulationArrowAllowed(Direction direction)
      {
         if ( Jaw == null || Jaw.ImplantPlanningData == null ) return false;

         // Safety margin subtracted from the limits below, so an arrow vanishes slightly before
         // the limit is actually reached.
         double movementRadius = 0.1;

         switch ( direction )
         {
            case Direction.DownLeft:
            case Direction.DownRight:
            case Direction.UpLeft:
            case Direction.UpRight:
               {
                  // All four axes are tested even though each case below uses only two.
                  bool up = IsMovementAllowedInDirection(SecondaryDirectionUp);
                  bool down = IsMovementAllowedInDirection(-SecondaryDirectionUp);
                  bool right = IsMovementAllowedInDirection(SecondaryDirectionRight);
                  bool left = IsMovementAllowedInDirection(-SecondaryDirectionRight);
                  switch ( direction )
                  {
                     case Direction.UpLeft:
                        return up && left;
                     case Direction.UpRight:
                        return up && right;
                     case Direction.DownLeft:
                        return down && left;
                     case Direction.DownRight:
                        return down && right;
                     default:
                        return false; // will never reach this line
                  }
               }


            case Direction.UpOrLeft:
            case Direction.DownOrRight:
               {
                  switch ( ImplantPlanningViewType )
                  {
                     case ImplantPlanningViewType.ImplantAxial:

                        if ( ImplantToothPart != null )
                        {
                           // Compares the cut's height along JawAxisTop with the implant center's
                           // height. Example with tolerance 5 and offset 4.95: 4.95 + 0.1 < 5
                           // fails, so the up arrow is hidden, while 4.95 - 0.1 > -5 keeps the
                           // down arrow.
                           if ( direction == Direction.UpOrLeft )
                              return ( (SecondaryCenter.Dot(Jaw.ImplantPlanningData.JawAxisTop)) - (ImplantToothPart.GetCenter().Dot(Jaw.ImplantPlanningData.JawAxisTop))) + movementRadius < _ImplantAxialCutPlaneDistanceTolerance;
                           else
                              return ( (SecondaryCenter.Dot(Jaw.ImplantPlanningData.JawAxisTop)) - (ImplantToothPart.GetCenter().Dot(Jaw.ImplantPlanningData.JawAxisTop))) - movementRadius > -_ImplantAxialCutPlaneDistanceTolerance;
                        }
                        else
                        {
                           // A missing implant throws only under a debugger; otherwise the arrow
                           // is suppressed.
                           if ( Debugger.IsAttached ) throw new Exception("ImplantToothPart was null while trying to find out if drawing of manipulation arrow is allowed.");
                           return false;
                        }

                     case ImplantPlanningViewType.SplineTangent:
                        // CutTexturePosition runs along the spline from 0 to 1. At 1.0 the
                        // UpOrLeft arrow is hidden, and at 0.0 the DownOrRight arrow is hidden.
                        return direction == Direction.UpOrLeft ? CutTexturePosition < 1.0 : CutTexturePosition > 0.0;

                     case ImplantPlanningViewType.SplineCut:
                        return direction == Direction.UpOrLeft ? CutTexturePosition < 1.0 : CutTexturePosition > 0.0;

                     case ImplantPlanningViewType.Panorama:
                        {
                           // The center's y must stay inside half the panorama thickness minus the
                           // margin. With thickness 10, UpOrLeft is allowed while y < 4.9.
                           if ( direction == Direction.UpOrLeft )
                              return SecondaryCenter.y < Jaw.ImplantPlanningData.PanoramaThickness * 0.5 - movementRadius;
                           else
                              return SecondaryCenter.y > -Jaw.ImplantPlanningData.PanoramaThickness * 0.5 + movementRadius;
                        }
                     // Side and Top pass the negative tolerance for UpOrLeft, while Front passes
                     // the positive one, so each aligned view maps its on-screen direction to its
                     // own sign.
                     case ImplantPlanningViewType.Side:
                        if ( direction == Direction.UpOrLeft )
                           return IsMovementAlongDirectionAllowedForAlignedView(-_movementToleranceForAlignedView);
                        else
                           return IsMovementAlongDirectionAllowedForAlignedView(_movementToleranceForAlignedView);

                     case ImplantPlanningViewType.Front:
                        if ( direction == Direction.UpOrLeft )
                           return IsMovementAlongDirectionAllowedForAlignedView(_movementToleranceForAlignedView);
                        else
                           return IsMovementAlongDirectionAllowedForAlignedView(-_movementToleranceForAlignedView);

                     case ImplantPlanningViewType.Top:
                        if ( direction == Direction.UpOrLeft )
                           return IsMovementAlongDirectionAllowedForAlignedView(-_movementToleranceForAlignedView);
                        else
                           return IsMovementAlongDirectionAllowedForAlignedView(_movementToleranceForAlignedView);

                     default:
                        return false;
                  }

               }
            default:
               return false;

         }
      }

      /// <summary>
      /// Redraws the direction lines of each implant shown in the secondary view on canvas tag 1,
      /// then requests a redraw. Secondary objects whose primary is not a live PlanningImplant are
      /// skipped. So are implants with no visible direction object in ImplantDirectionObjects.
      /// </summary>
      public void UpdateImplantDirections()
      {
         if ( IsPanoramic ) return; // implant directions not possible in panorramic view.

         SceneSecondaryCanvas.ClearAllWithTag(1);

         foreach ( var secondaryVO in SceneSecondary.ViewerObjects )
         {
            PlanningImplant implantToothPart = GetPrimary(secondaryVO) as PlanningImplant;
            if ( implantToothPart == null || implantToothPart.IsDisposedViewerObject ) continue;
            if ( implantToothPart == null || CutTextureObject == null || Jaw == null || Jaw.ImplantPlanningData == null || !Jaw.ImplantPlanningData.ImplantDirectionObjects.ContainsKey(implantToothPart) || Jaw.ImplantPlanningData.ImplantDirectionObjects[implantToothPart] == null || !Jaw.ImplantPlanningData.ImplantDirectionObjects[implantToothPart].Visible ) continue;

            // In outlining mode only implants whose bounding box intersects the cut texture
            // object's box get lines, which keeps implants away from the cut free of direction
            // lines.
            if ( Draw3DObjectInOutliningMode(implantToothPart))
            {
               if ( !implantToothPart.BoundingBoxO.Intersect(CutTextureObject.BoundingBoxO) )
                  continue;
            }

            SceneSecondaryCanvas.SetTag(1);

            // Prosthetic connection directions are added when the setting or the debug mode asks
            // for them. Marker directions are added additionally only in the ImplantAxial view.
            bool drawAlsoTheProstheticConnectionDirection = ApplicationSettingsProviderImplantPlanning.Instance.AlsoDrawImplantProstheticConnectionDirectionsInSecondaryViews || DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode;
            bool drawAlsoImplantMarkerDirections = ( (ImplantPlanningViewType == ImplantPlanningViewType.ImplantAxial) && (ApplicationSettingsProviderImplantPlanning.Instance.AlsoDrawImplantMarkerDirections || DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode) ); // only for implant axial.

            List<ImplantDirection> implantDirections = ImplantPlanningHelper.GetImplantDirectionsForImplant(implantToothPart, drawAlsoTheProstheticConnectionDirection, drawAlsoImplantMarkerDirections);

            implantDirections.ForEach((id) => SceneSecondaryCanvas.AddLine(id.Start, id.End, id.DirectionColor, ImplantPlanningView.OutlineThickness));

         }


         SceneSecondary.EnforceDrawSoon();
      }

      /// <summary>
      /// Sets opacity and render effect for each secondary tooth part. Implant, abutment and nerve
      /// canal parts are skipped entirely, as are parts that are null or not drawable as 3D or
      /// outlining. Sleeve outlines first have their color refreshed. The method finishes by
      /// updating the view.
      /// </summary>
      public void UpdateOutliningRenderEffect()
      {
         if ( SceneSecondary == null ) return;

         // Declared outside the loop. A sleeve whose primary has no sleeve configuration therefore
         // keeps the color of an earlier sleeve, or null if there is none.
         Color? implantSleeveColor;
         implantSleeveColor = null;

         foreach ( var secondaryVO in SceneSecondary.ViewerObjects )
         {
            ToothPart secondaryToothPart = secondaryVO as ToothPart;

            // Because && binds tighter than ||, this reads "null, or none of the three types". A
            // non-null implant, abutment or nerve canal skips the whole block.
            if ( secondaryToothPart == null || secondaryToothPart.PartType != ToothPartType.Implant &&
                                               secondaryToothPart.PartType != ToothPartType.ImplantAbutment &&
                                               secondaryToothPart.PartType != ToothPartType.NerveCanal)
            {
               if ( secondaryToothPart == null || !ToothPartTypeCollection.DrawableAs3dOrOutliningInSecondaryViews.Contains(secondaryToothPart.PartType) )
                  continue;

               if ( secondaryToothPart.PartType == ToothPartType.ImplantSleeveOutline )
               {
                  ToothPart primarySleevePart = GetPrimary(secondaryToothPart) as ToothPart;

                  if ( primarySleevePart != null && primarySleevePart.Tooth != null && primarySleevePart.Tooth.SurgicalGuideConfiguration != null && primarySleevePart.Tooth.SurgicalGuideConfiguration.Sleeve != null )
                  {
                     implantSleeveColor = primarySleevePart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor;
                     // Falls back to the configured outline color when the sleeve has no reference
                     // color or an empty one.
                     ChangeSecondaryToothPartColor(primarySleevePart, implantSleeveColor != null && !implantSleeveColor.Value.IsEmpty ? implantSleeveColor : DentalData.Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor"));
                  }

               }

               // Outlined parts are drawn fully opaque with an intersection-line effect. Other
               // parts copy the primary object's opacity, reset the depth offset and get an effect
               // that depends on their type.
               if ( Draw3DObjectInOutliningMode(secondaryToothPart)  )
               {
                  secondaryToothPart.Opacity = 1;
                  secondaryToothPart.SetRenderEffect("IntersectionLine");
               }
               else
               {
                  if ( GetPrimary(secondaryToothPart) != null )
                     secondaryToothPart.Opacity = GetPrimary(secondaryToothPart).Opacity;

                  secondaryToothPart.RenderDepthOffset = 0;

                  switch ( secondaryToothPart.PartType )
                  {
                     case ToothPartType.BasalBone:
                     case ToothPartType.ProcessedBasalBone:
                        secondaryToothPart.SetRenderEffect("ClipCap");
                        break;

                     case ToothPartType.ImplantSleeveOutline:
                        // The metal effect is not applied in panoramic cut visualization modes, so
                        // the sleeve keeps the effect it already had there.
                        if ( !PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode) )
                           ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(secondaryToothPart, implantSleeveColor);
                        break;

                     default:
                        secondaryToothPart.SetRenderEffect(null);
                        break;
                  }
               }

            }
         }

         UpdateView(true);
      }

      /// <summary>
      /// Sets the line thickness of a part drawn in the secondary views. The panoramic rule runs
      /// last, so it overrides the thickness chosen earlier.
      /// </summary>
      private void UpdateOutlineThickness(ToothPart tp)
      {
         if ( tp == null )
            return;

         if ( ToothPartTypeCollection.DrawableAs3dOrOutliningInSecondaryViews.Contains(tp.PartType) ||
              ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews.Contains(tp.PartType) )
         {
            // Precedence makes this CoreBuildup or Preparation or (NerveCanal already at the
            // bigger thickness). Core buildups and preparations always get the bigger thickness,
            // and a nerve canal only keeps it if it already has it. Everything else falls back to
            // the normal thickness.
            if ( tp.PartType == ToothPartType.CoreBuildup || tp.PartType == ToothPartType.Preparation || tp.PartType == ToothPartType.NerveCanal && tp.LineThickness == OutlineThicknessBigger )
               tp.LineThickness = OutlineThicknessBigger;
            else
               tp.LineThickness = OutlineThickness;
         }

         if ( IsPanoramic && ToothPartTypeCollection.RegisterOntoTheseInRegisterDicomProcessor.Contains(tp.PartType) )
         {
            tp.LineThickness = OutlineThickness;
         }

      }


      /// <summary>
      /// Debug aid, active only in the panoramic view with debug mode on. The old box is always
      /// cleared, and it is redrawn only when asked.
      /// </summary>
      private void Debug_Panorama_ToggleMappedPanoramaBox(bool trueDrawFalseHide)
      {
         if ( !( IsPanoramic && DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode ) ) return;

         ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(-2);

         if (trueDrawFalseHide)
         {
            ImplantPlanningHelper.ScenePrimaryCanvas.SetTag(-2);
            // The box spans x from -L/2 to L/2, y from +T/2 down to -T/2 and z from -H/2 to +H/2
            // in panorama coordinates. GetPrimaryCoordinate maps these into the primary scene.
            Vec3 start = new Vec3(-PanoramaLength * 0.5, Jaw.ImplantPlanningData.PanoramaThickness * 0.5, - PanoramaHeight * 0.5);

            int repetitionsOfBox = 30;
            // The length is split into 30 segments; a panorama 120 long gives segments of 4.
            double boxSizeRelativeToPano = PanoramaLength / repetitionsOfBox;
            for ( int boxIndex = 0; boxIndex < repetitionsOfBox; boxIndex++ )
            {

               Vec3 a = start + Vec3.AxisX * boxIndex * boxSizeRelativeToPano;
               Vec3 b = start + Vec3.AxisX * (boxIndex + 1) * boxSizeRelativeToPano;

               // Only the first and last segments get end caps; every segment draws the four long
               // edges below.
               if ( boxIndex == 0 )
               {
                  // beginning
                  // up
                  ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a), GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness), Color.Red, 2);
                  ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a), GetPrimaryCoordinate(a + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);
                  //down
                  ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness), Color.Red, 2);
                  ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(a + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);
               }
               else if ( boxIndex == repetitionsOfBox - 1 )
               {
                  // up
                  ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(b), GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness), Color.Red, 2);
                  ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(b), GetPrimaryCoordinate(b + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);
                  //down
                  ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness), Color.Red, 2);
                  ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(b + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);

               }

               ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a), GetPrimaryCoordinate(b), Color.Red, 2);
               ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(b + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);
               ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness), GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness), Color.Red, 2);
               ImplantPlanningHelper.ScenePrimaryCanvas.AddLine(GetPrimaryCoordinate(a - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), GetPrimaryCoordinate(b - Vec3.AxisY * Jaw.ImplantPlanningData.PanoramaThickness + Vec3.AxisZ * PanoramaHeight), Color.Red, 2);

            }
         }

         ScenePrimary.EnforceDrawSoon();

      }


      /// <summary>
      /// Limits the panorama DICOM object to the visible window, expressed as fractions of the
      /// panorama length and height, and keeps the full depth (y 0 to 1). Nothing changes while any
      /// input is missing or NaN.
      /// </summary>
      private void UpdateDicomObjectBoundsXRayPanorama()
      {
         if (!IsPanoramic || DicomObject == null || SecondaryCenter.isNaN_Or_Infinity || Double.IsNaN(CutTextureHeight) || Double.IsNaN(CutTextureWidth) || Double.IsNaN(PanoramaHeight) || Double.IsNaN(PanoramaLength)) return;

         // The window edges are moved from centered coordinates to 0..L and then divided by L.
         // Example: L=100, W=40, x=10 gives xMin=(10+30)/100=0.4 and xMax=(10+70)/100=0.8. Both
         // are clamped to 0..1.
         double xMin = ImplantPlanningHelper.ClampValue((SecondaryCenter.x + (PanoramaLength - CutTextureWidth) * 0.5) / PanoramaLength, 0, 1);
         double xMax = ImplantPlanningHelper.ClampValue((SecondaryCenter.x + (PanoramaLength + CutTextureWidth) * 0.5) / PanoramaLength, 0, 1);
         double zMin = ImplantPlanningHelper.ClampValue((SecondaryCenter.z + (PanoramaHeight - CutTextureHeight) * 0.5) / PanoramaHeight, 0, 1);
         double zMax = ImplantPlanningHelper.ClampValue((SecondaryCenter.z + (PanoramaHeight + CutTextureHeight) * 0.5) / PanoramaHeight, 0, 1);

         // Inverted bounds throw under a debugger; otherwise the object falls back to its full
         // extent.
         if ( xMin > xMax || zMin > zMax )
         {
            if ( Debugger.IsAttached ) throw new Exception("Invalid bounds for panorama dicom object.");
            xMin = 0;
            xMax = 1;
            zMin = 0;
            zMax = 1;
         }

         DicomObject.Bounds = new ABox3(new Vec3(xMin, 0, zMin), new Vec3(xMax, 1, zMax));

      }



   }
}
