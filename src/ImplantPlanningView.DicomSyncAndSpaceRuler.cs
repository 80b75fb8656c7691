/*
 * Keeps the secondary scene of an implant planning view in step with the primary scene. It copies
 * visualization settings from the primary dicom object, rebuilds the secondary tooth parts and
 * reacts to transforms of the primary dicom object. TransformMatrix maps primary coordinates into
 * the secondary frame, and its inverse maps them back. The space ruler callbacks and
 * CurrentManipulationPosition both rely on this pair of mappings. CurrentManipulationPosition
 * means something different per view type: a depth for plane views, a spline parameter for spline
 * views and a rotation angle for cross-section views. The file also sizes the cut texture to cover
 * the dicom object's bounding box and lazily builds a scaled orientation preview whose size
 * follows CutTextureHeight.
 */
using System;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;

namespace DentalHelperLib
{
    public partial class ImplantPlanningView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Updates the colors and visualization type of the dicom object of the secondary view according to the ones of the primary view 
        /// </summary>
        public void UpdateVisualizationParametersFromPrimaryDicomObject()
        {
            // Nothing is copied unless the secondary scene and both dicom objects exist, so a view
            // that is still being set up is left untouched.
            if (SceneSecondary == null || PrimaryDicomObject == null || DicomObject == null)
                return;

            

            // The preview follows the primary iso threshold only when no bone density reference
            // was stored for it. The threshold is tested first, so the lazy getter, which may
            // create the preview as a side effect, runs only in that case.
            if (!_orientationPreviewDicomObjectThreshold.HasValue && OrientationPreviewDicomObject != null)
                OrientationPreviewDicomObject.IsoInnerThreshold = PrimaryDicomObject.IsoInnerThreshold;
            // Panoramic views copy only the x-ray black level. Other views copy the false-color
            // gradient contrast instead and push it as a double into the "gradient_weight" shader
            // parameter of whichever cut textures exist.
            if (IsPanoramic)
                DicomObject.XRayBlacklevel = PrimaryDicomObject.XRayBlacklevel;
            else
            {
                DicomObject.FalseColorGradientContrast = PrimaryDicomObject.FalseColorGradientContrast;
                if (CutTextureObject != null)
                {
                    CutTextureObject.SetRenderEffectParameter("gradient_weight", (double) PrimaryDicomObject.FalseColorGradientContrast);
                }
                if (CutTextureObjectPrimary != null)
                {
                    CutTextureObjectPrimary.SetRenderEffectParameter("gradient_weight", (double) PrimaryDicomObject.FalseColorGradientContrast);
                }
            }
            // Window and solid highlight settings are copied for every view type, panoramic or
            // not.
            DicomObject.CurrentWindow = PrimaryDicomObject.CurrentWindow;
            DicomObject.SolidHighlightValue = PrimaryDicomObject.SolidHighlightValue;
            DicomObject.SolidHighlightWidth = PrimaryDicomObject.SolidHighlightWidth;
            // The slider takes its bounds from the primary x-ray range and its position from the
            // black level, each truncated to int.
            if (_xRayThresholdMenuSlider != null)
            {
                _xRayThresholdMenuSlider.Maximum = (int)PrimaryDicomObject.XRayRange.Max;
                _xRayThresholdMenuSlider.Minimum = (int)PrimaryDicomObject.XRayRange.Min;
                _xRayThresholdMenuSlider.Value = (int)PrimaryDicomObject.XRayBlacklevel;
            }
            // Asks the secondary scene to redraw so the copied values become visible.
            SceneSecondary.EnforceDrawSoon();
        }

        /// <summary>
        /// Gets the rotation angle to intersect a given point with the cut plane of the ImplantCrossSection view
        /// </summary>
        /// <param name="pointToIntersect">The point to intersect with the cut plane</param>
        /// <param name="initialize">True if we are compute the unlytic value to initialize the view, false if we are comparing</param>
        /// <returns>Rotation angle that is necesarry for intersection</returns>
        public double GetCutTextureRotationAngleForImplantCrossSectionViewIntersectingPoint(Vec3 pointToIntersect, bool initialize = true)
        {
            // Any view type other than the two implant cross sections, or missing directions, jaw,
            // planning data or implant part, yields NaN instead of an angle.
            // SetCurrentManipulationPositionFromPoint passes the result straight into its angle
            // selection.
            if ((ImplantPlanningViewType != ImplantPlanningViewType.ImplantCrossSection && ImplantPlanningViewType != ImplantPlanningViewType.ImplantCrossSection2) || 
                !SecondaryDirectionsDefined || Jaw == null || Jaw.ImplantPlanningData == null || ImplantToothPart == null)
            {
                return double.NaN;
            }

            // Tooth numbers above 30 give +1, all others -1; for example tooth 36 gives +1 and
            // tooth 14 gives -1. Only the sign matters, and only in the non-initializing branch
            // below, where it picks the order of a cross product.
            double quadrantFactor = ImplantToothPart.Tooth.ToothNumber > 30 ? 1 : -1;

            // Rotation happens about SecondaryDirectionUp for RightLeft manipulation and about
            // SecondaryDirectionRight otherwise. Anchor pins override this with their occlusal
            // axis.
            Vec3 referenceNormalToRotateAbout = ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft ? SecondaryDirectionUp : SecondaryDirectionRight;
            if (ImplantToothPart is AnchorPin)
            {
                referenceNormalToRotateAbout = ImplantAxisOcclusal;
            }

            // This vector is perpendicular to both the rotation axis and the vector from the part
            // center to the target point. It is the zero vector when the point lies on the axis
            // through the center.
            Vec3 referenceYAxisOfThePlane = referenceNormalToRotateAbout.Cross(pointToIntersect - ImplantToothPart.GetCenter());

            Vec3 specificYAxisForThePlane;

            // ImplantCrossSection, or any call with initialize set, measures from the untwisted
            // base axis. ImplantCrossSection2 comparisons measure from a base axis turned by a
            // further cross product, so the zero angle differs between the two cases.
            if (this.ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || initialize)
            {
                if (ImplantToothPart is AnchorPin)
                {
                    // For anchor pins the base axis is occlusal axis × jaw top axis, which is
                    // perpendicular to both.
                    specificYAxisForThePlane = ImplantAxisOcclusal;
                    specificYAxisForThePlane = specificYAxisForThePlane.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop);
                    return specificYAxisForThePlane.CalculateInnerAngleRightHandedUnsigned(referenceYAxisOfThePlane, referenceNormalToRotateAbout);
                }
                else
                {
                    // Implants use the mesial implant axis when the view is aligned to the
                    // implant, and the jaw front axis otherwise.
                    specificYAxisForThePlane = AlignImplantDependentViewToImplant ? ImplantAxisMesial : Jaw.ImplantPlanningData.JawAxisFront;
                    // The result is the unsigned right-handed angle between the base axis and the
                    // reference axis, measured about the rotation axis.
                    return specificYAxisForThePlane.CalculateInnerAngleRightHandedUnsigned(referenceYAxisOfThePlane, referenceNormalToRotateAbout);
                }
            }
            else
            {
                if (ImplantToothPart is AnchorPin)
                {
                    specificYAxisForThePlane = ImplantAxisOcclusal;
                    // For a unit occlusal axis a, a × (a × top) equals the part of top
                    // perpendicular to a, negated.
                    specificYAxisForThePlane = specificYAxisForThePlane.Cross(ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop));
                    return specificYAxisForThePlane.CalculateInnerAngleRightHandedUnsigned(referenceYAxisOfThePlane, referenceNormalToRotateAbout);
                }
                else if (quadrantFactor < 0)
                {
                    // Tooth numbers up to 30 use mesial × up. The code after this block uses up ×
                    // mesial, which is the same vector reversed, so the zero direction differs by
                    // half a turn between the two groups of teeth.
                    specificYAxisForThePlane = ImplantAxisMesial;
                    specificYAxisForThePlane = specificYAxisForThePlane.Cross(SecondaryDirectionUp);
                    return specificYAxisForThePlane.CalculateInnerAngleRightHandedUnsigned(referenceYAxisOfThePlane, referenceNormalToRotateAbout);
                }

                specificYAxisForThePlane = SecondaryDirectionUp;
                specificYAxisForThePlane = specificYAxisForThePlane.Cross(ImplantAxisMesial);
                return specificYAxisForThePlane.CalculateInnerAngleRightHandedUnsigned(referenceYAxisOfThePlane, referenceNormalToRotateAbout);
            }

        }

        /// <summary>
        /// Converts an ObjectPartInfo from the secondary view to the primary view (to receive the ObjectPartInfo calculated in the secondary view as if from the primary view)
        /// </summary>
        /// <param name="opiSecondary">The ObjectPartInfo calculated in the secondary view</param>
        /// <returns>The ObjectPartInfo as if calculated in the primary view</returns>
        public virtual ObjectPartInfo ConvertObjectPartInfoFromSecondaryScene(ObjectPartInfo opiSecondary)
        {
            if (opiSecondary == null || opiSecondary.ViewerObject == null)
                return null;
            // A hit on the secondary cut texture is reported as a hit on the primary dicom object.
            // Every other object is mapped through GetPrimary, and the method returns null when
            // GetPrimary finds no counterpart.
            ViewerObject viewerObject = ((opiSecondary.ViewerObject == CutTextureObject) ? PrimaryDicomObject : GetPrimary(opiSecondary.ViewerObject));
            if (viewerObject != null)
            {
                // Only panoramic views convert the hit location into primary coordinates, without
                // projection. Other views reuse the secondary global location unchanged. The ray
                // is copied over as it is in both cases.
                ObjectPartInfo objectPartInfo = new ObjectPartInfo(viewerObject, ispartOfScene: true, IsPanoramic ? GetPrimaryCoordinate(opiSecondary.LocationGlobal, ImplantPlanningView.ProjectionOption.NoProjection) : opiSecondary.LocationGlobal);
                objectPartInfo.RayGlobal = opiSecondary.RayGlobal;
                return objectPartInfo;
            }
            return null;
        }

        /// <summary>
        /// Determines weather to draw the given ToothPart in 3D or outlining mode in implant planning views
        /// </summary>
        /// <param name="tp">The ToothPart to process</param>
        /// <returns>True if the ToothPart should be drawn in outlining mode, false if it should be drawn in 3D mode</returns>
        public bool Draw3DObjectInOutliningMode(ToothPart tp)
        {
            // A null part yields false, meaning 3D mode.
            if (tp == null)
                return false;

            // Panoramic views ignore the part type. Every visualization mode except Stipple_mip
            // draws in outlining mode.
            if (IsPanoramic)
            {
                return !(DicomVisualizationMode == DentalBaseDotNet.VoxelationObject.VisualizationMode.Stipple_mip);
            }

            // Because this check comes first, outline-only part types stay outlined even when they
            // are the view's own implant.
            if (ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews.Contains(tp.PartType))
                return true;

            // With the flag set, the cross-section views draw their own implant in 3D. This wins
            // over the outline-only view list checked below.
            if (_drawImplantInImplantCrossSectionViewIn3DMode)
                if (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2)
                    if (GetPrimary(tp) == ImplantToothPart)
                        return false;

            if (ImplantPlanningViewTypeCollection.AllowOnlyOutliningModeInThisViews.Contains(ImplantPlanningViewType))
                return true;

            // In all remaining cases, outlining is used only for the part types listed as drawable
            // either way; every other type is drawn in 3D.
            return ToothPartTypeCollection.DrawableAs3dOrOutliningInSecondaryViews.Contains(tp.PartType);
        }

        /// <summary>
        /// Updates the flag describring the manipulation availability of mandibular nerves in a panorame view
        /// </summary>
        private void UpdateMandibularNerveManipulationFlag()
        {
            // Only panoramic views that have planning data manage the nerve flag.
            if (!IsPanoramic || Jaw == null || Jaw.ImplantPlanningData == null)
            {
                return;
            }

            ImplantPlanningNerveObject leftNerve = ImplantPlanningHelper.LeftNerve;
            ImplantPlanningNerveObject rightNerve = ImplantPlanningHelper.RightNerve;

            if (leftNerve != null)
            {
                // A nerve's secondary counterpart may be manipulated only while the current
                // visualization mode is one of the panoramic cut view modes. A nerve whose
                // counterpart is missing or is not a nerve object is skipped.
                if (GetSecondary(leftNerve) is ImplantPlanningNerveObject)
                    (GetSecondary(leftNerve) as ImplantPlanningNerveObject).AllowManipulation = PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode);
            }

            if (rightNerve != null)
            {
                if (GetSecondary(rightNerve) is ImplantPlanningNerveObject)
                    (GetSecondary(rightNerve) as ImplantPlanningNerveObject).AllowManipulation = PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode);
            }
        }


        /// <summary>
        /// Resynchronizes the tooth parts of the secondary view adding new parts added in the primary view and removing parts removed in the primary view
        /// </summary>
        public void ResynchronizeToothPartsAndReinitializeView()
        {
            if (Jaw == null || SceneSecondary == null)
                return;
            // The first pass removes secondary tooth parts that have no primary counterpart. When
            // either side of a pair is disposed, RemoveObject is called with the primary part.
            foreach (ViewerObject viewerObjectInSecondaryView in SceneSecondary.ViewerObjects)
            {
                {
                    if (viewerObjectInSecondaryView is ToothPart toothPartInSecondaryView)
                    {
                        if (GetPrimary(toothPartInSecondaryView) == null)
                        {
                            SceneSecondary.RemoveObject(toothPartInSecondaryView, true);
                        }
                        else if (GetPrimary(toothPartInSecondaryView).IsDisposedViewerObject || toothPartInSecondaryView.IsDisposedViewerObject)
                        {
                            RemoveObject(GetPrimary(toothPartInSecondaryView));
                        }
                    }
                }
            }
            // Every part of the jaw is then handed to AddObject, both parts kept in the first pass
            // and parts new in the primary view.
            foreach (ToothPart toothPartInPrimaryView in Jaw.AllParts)     
                AddObject(toothPartInPrimaryView);
            // The view is reinitialized only after both passes, so it is built from the
            // resynchronized set of parts.
            InitializeSecondaryView();
        }

        /// <summary>
        /// Updates the view after the primary dicom object was transformed
        /// </summary>
        public void UpdateViewAfterPrimaryDicomObjectWasTransformed(Matrix4 transformationOfPrimaryDicomObject)
        {
            // A NaN, infinite or zero matrix is ignored, which leaves the view exactly as it was.
            if (Jaw == null || Jaw.ImplantPlanningData == null || transformationOfPrimaryDicomObject.isNaN_Or_Infinity || transformationOfPrimaryDicomObject.isZero)
                return;

            if (!IsPanoramic)
            {
                // The secondary dicom object's world matrix is multiplied on the right by the
                // primary transform. Matrix order matters, so the two factors cannot be swapped.
                DicomObject.MatrixToWorld *= transformationOfPrimaryDicomObject;

                SecondaryCenter = Vec3.NaN; // For the next call of InitializeSecondaryView the center, normal and up directions have to be recomputed
                SecondaryNormal = Vec3.NaN;
                SecondaryDirectionUp = Vec3.NaN;
            }
            else
            {
                // Panoramic views leave their dicom object alone. Each secondary tooth part
                // instead receives its primary part's current world matrix as the
                // "pretransform_matrix" shader parameter; objects that are not tooth parts on both
                // sides are skipped.
                foreach (ViewerObject viewerObjectInSecondaryView in SceneSecondary.ViewerObjects)
                {
                    if (GetPrimary(viewerObjectInSecondaryView) is ToothPart primaryToothPart &&
                        viewerObjectInSecondaryView is ToothPart secondaryToothPart)
                        secondaryToothPart.SetRenderEffectParameter("pretransform_matrix", primaryToothPart.MatrixToWorld);
                }
            }
            // Both branches end by reinitializing the secondary view. In the non-panoramic branch
            // this recomputes the directions that were reset to NaN above.
            InitializeSecondaryView();
        }

        /// <summary>
        /// Transforms a secondary view vector from the primary view frame to a secondary view vector in the secondary views frame
        /// </summary>
        /// <param name="vec">The primary view vector to transform</param>
        /// <returns>The transformed secondary view vector</returns>
        public Vec3 TransformToSecondaryCoordinates(Vec3 vec)
        {
            // TransformToMainCoordinates applies the inverse of this same matrix, so the pair
            // round-trips a point whenever TransformMatrix is invertible.
            return TransformMatrix * vec;
        }

        private Vec3 TransformToMainCoordinates(Vec3 vec)
        {
            // The inverse is recomputed on every call, so it always matches the current
            // TransformMatrix.
            return TransformMatrix.Inverse() * vec;
        }

        /// <summary>
        /// Configures a space ruler in the view
        /// </summary>
        /// <param name="spaceRuler">The space ruler to be configured</param>
        public void ConfigureSpaceRuler(IConfigurableSpaceRuler spaceRuler)
        {
            // The ruler gets no z slider and no conversion to annotation. It receives delegates
            // instead of values, so each conversion uses this view's TransformMatrix and frame
            // corners at the moment it is called.
            spaceRuler.IsZSliderVisible = false;
            spaceRuler.IsConvertToAnnotationButtonEnabled = false;
            spaceRuler.TransformCoordinates = TransformToSecondaryCoordinates;
            spaceRuler.TransformBackCoordinates = TransformToMainCoordinates;
            spaceRuler.GetSliderMinMaxBox = GetMinMaxBoxInSecondaryCoordinates;
            spaceRuler.SetTextObjectOffset = SetTextObjectOffset;
        }

        /// <summary>
        /// The drag manipulation position (dependent on implant planning view type)
        /// </summary>
        /// <remarks>
        /// This parameter is important when rotating Ruler measure tools, as those are projected to the drag manipulation plane (plane orthogonal to the direction at the position of the manipulation object).
        /// For generic panorame or cut views we say that manipulation is done in the plane containing the Ruler object.
        /// For SplineCut this is the CutTexturePosition.
        /// For SplineTangent this is the tangent position in general 3d space. Should normally be identical to the CutTexturePosition.
        /// </remarks>
        public double CurrentManipulationPosition
        {
            get
            {
                // View types that are not listed fall to default and report 0.
                switch (ImplantPlanningViewType)
                {
                    default:
                        return 0;
                    case (ImplantPlanningViewType.Panorama):
                    case (ImplantPlanningViewType.Top):
                    case (ImplantPlanningViewType.Side):
                    case (ImplantPlanningViewType.Front):
                    case (ImplantPlanningViewType.ImplantAxial):
                    case (ImplantPlanningViewType.Custom):
                        // Plane views report the z coordinate of SecondaryCenter in the secondary
                        // frame.
                        return TransformToSecondaryCoordinates(SecondaryCenter).z;
                    case (ImplantPlanningViewType.SplineCut):
                    case (ImplantPlanningViewType.SplineTangent):
                        return CutTexturePosition;
                    case (ImplantPlanningViewType.ImplantCrossSection):
                    case (ImplantPlanningViewType.ImplantCrossSection2):
                        // Cross-section views report the cut texture rotation angle in radians.
                        return CutTextureRotationAngle; // Here this is strong abuse of nomenclature!
                }
            }
            set
            {
                // View types that are not listed ignore the assigned value.
                switch (ImplantPlanningViewType)
                {
                    default:
                        return;
                    case (ImplantPlanningViewType.Panorama):
                    case (ImplantPlanningViewType.Top):
                    case (ImplantPlanningViewType.Side):
                    case (ImplantPlanningViewType.Front):
                    case (ImplantPlanningViewType.ImplantAxial):
                    case (ImplantPlanningViewType.Custom):
                        // The delta is old minus new. For example, a center at z 10.0 assigned
                        // 12.5 gives a difference of -2.5, which is passed to
                        // OnCutRectangleOfAlignedViewMoved.
                        double difference = CurrentManipulationPosition - value; // Calculate delta WITHOUT rounding error! I.e, before any rounding for display happens!
                        // Each pass converts the center into secondary coordinates, replaces its z
                        // with the target and converts it back through the inverse matrix. The
                        // pass repeats because that round trip may not land within _epsilon of the
                        // target on the first try.
                        while (Math.Abs(TransformToSecondaryCoordinates(SecondaryCenter).z - value) > _epsilon) // Rounding error in plane orthogonal to secondary normal does not matter. It is corrected in the change object function for cut rectangle. Additionally the secondary view does not matter too much anyway for now.
                        {
                            Vec3 currentSecondaryCenter = TransformToSecondaryCoordinates(SecondaryCenter);
                            SecondaryCenter = TransformToMainCoordinates(new Vec3(currentSecondaryCenter.x, currentSecondaryCenter.y, value));
                        }
                        // Only direction-aligned views raise the moved event. Only Custom views
                        // then reposition their helper objects, once the center has settled.
                        if (ImplantPlanningViewTypeCollection.DirectionAligned.Contains(ImplantPlanningViewType))
                        {
                            OnCutRectangleOfAlignedViewMoved?.Invoke(this, difference);
                        }
                        if (ImplantPlanningViewType == ImplantPlanningViewType.Custom)
                        {
                            PositionCustomViewHelperObjects();
                        }
                        break;
                    case (ImplantPlanningViewType.SplineCut):
                    case (ImplantPlanningViewType.SplineTangent):
                        CutTexturePosition = value;
                        break;
                    case (ImplantPlanningViewType.ImplantCrossSection):
                    case (ImplantPlanningViewType.ImplantCrossSection2):
                        CutTextureRotationAngle = value; // Here this is strong abuse of nomenclature!
                        break;
                }
            }
        }

        /// <summary>
        /// Sets the CurrentManipulationPosition from a 3D point (for stuff like rotation or movement of spaceRulers)
        /// </summary>
        public void SetCurrentManipulationPositionFromPoint(Vec3 point)
        {
            switch (ImplantPlanningViewType)
            {
                default:
                    return;
                case (ImplantPlanningViewType.Panorama):
                case (ImplantPlanningViewType.Top):
                case (ImplantPlanningViewType.Side):
                case (ImplantPlanningViewType.Front):
                case (ImplantPlanningViewType.ImplantAxial):
                case (ImplantPlanningViewType.Custom):
                    // Plane views take the point's secondary z and assign it through the
                    // CurrentManipulationPosition setter. That moves SecondaryCenter and may raise
                    // the moved event.
                    CurrentManipulationPosition = TransformToSecondaryCoordinates(point).z;
                    return;
                case (ImplantPlanningViewType.SplineCut):
                case (ImplantPlanningViewType.SplineTangent):
                    int segmentToSet = -1;
                    int pointToSet = -1;
                    // The segment and point indices start at -1 and are filled by reference with
                    // the render point of the jaw ridge spline nearest to the given point.
                    Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(point, ref segmentToSet, ref pointToSet);
                    // That render point's parameter, between 0 and 1, becomes the cut texture
                    // position through the setter.
                    CurrentManipulationPosition = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetPointParameterBetween0And1(segmentToSet, pointToSet);
                    break;
                case (ImplantPlanningViewType.ImplantCrossSection):
                case (ImplantPlanningViewType.ImplantCrossSection2):
                    // The angle is computed in comparison mode (initialize false), so
                    // ImplantCrossSection2 measures from its twisted base axis.
                    double minError = GetCutTextureRotationAngleForImplantCrossSectionViewIntersectingPoint(point, false);
                    // A plane turned by half a turn (π radians) contains the same points, so both
                    // the angle and the angle ± π are candidates. For example, with the current
                    // angle 0.2 and a computed 3.3, the alternate is 3.3 - π ≈ 0.158. The
                    // differences are 3.1 and about 0.042, so the nearer value 0.158 is chosen.
                    double minError_b = minError > Math.PI ? minError - Math.PI : minError + Math.PI; // It has the same error calculated by the angle calculation
                    double difference_a = Math.Abs(CutTextureRotationAngle - minError);
                    double difference_b = Math.Abs(CutTextureRotationAngle - minError_b);
                    CutTextureRotationAngle = (difference_a > difference_b ? minError_b : minError); // Here this is strong abuse of nomenclature!
                    break;
            }
        }

        private void SetTextObjectOffset(TextObject textObject, Vec3 additionalOffset)
        {
            // Nothing moves unless the text object has a text counterpart in the secondary view.
            if (!(GetSecondary(textObject) is TextObject textObjectInSecondaryView) || textObject == null)
                return;

            // The text height is the absolute secondary y distance between bounding box corners 2
            // and 0.
            double textObjectHeight = Math.Abs(TransformToSecondaryCoordinates(textObjectInSecondaryView.BoundingBoxO.Corners[2]).y - 
                                               TransformToSecondaryCoordinates(textObjectInSecondaryView.BoundingBoxO.Corners[0]).y);

            // A non-zero offset is lowered by half the text height. A zero offset becomes one unit
            // along secondary x.
            if (additionalOffset != Vec3.Zero)
            {
                additionalOffset -= new Vec3(0, textObjectHeight / 2, 0);
            }
            else
            {
                additionalOffset = new Vec3(1, 0, 0);
            }

            // The text counts as outside the frame when its right corner plus the offset's x
            // reaches past the x of primary frame corner 0 in the secondary frame.
            double xValueOfPrimaryInSecondary = TransformToSecondaryCoordinates(PrimaryFrameCorners[0]).x;
            double xValueOfTextRightMostCornerInSecondaryView = TransformToSecondaryCoordinates(textObjectInSecondaryView.BoundingBoxO.Corners[4]).x;
            double xValueOfTextLeftMostCornerInSecondaryView = TransformToSecondaryCoordinates(textObjectInSecondaryView.BoundingBoxO.Corners[0]).x;
            Vec3 positionOfTextCenterInSecondary = TransformToSecondaryCoordinates(textObjectInSecondaryView.Location);

            Vec3 secondaryOffset = Vec3.Zero;
            if (xValueOfPrimaryInSecondary < xValueOfTextRightMostCornerInSecondaryView + additionalOffset.x)
            {
                // Text is outside the jaw frame
                Vec3 attachmentOffsetFromClosestCorner = new Vec3(xValueOfTextRightMostCornerInSecondaryView - xValueOfTextLeftMostCornerInSecondaryView + additionalOffset.x, -additionalOffset.y, 0);
                // The text moves left by its own width plus the offset's x, and the offset's y is
                // added. For example, with width 4 and offset (1, -0.5, 0), a center at (10, 0, 0)
                // goes to (5, -0.5, 0).
                secondaryOffset = TransformToMainCoordinates(positionOfTextCenterInSecondary - attachmentOffsetFromClosestCorner);
            }
            else
            {
                // Text is inside the jaw frame
                secondaryOffset = TransformToMainCoordinates(positionOfTextCenterInSecondary + additionalOffset);
            }

            // Both texts receive the same location, expressed in main coordinates.
            textObject.Location = secondaryOffset;
            textObjectInSecondaryView.Location = secondaryOffset;
        }

        /// <summary>
        /// Gets the absolute minMax box of the ruler in the corrected secondary coordinates
        /// </summary>
        /// <returns>The minMax box of the ruler</returns>
        public ABox3 GetMinMaxBoxInSecondaryCoordinates()
        {
            // With fewer than three frame corners there is no box to build, and a default box is
            // returned.
            if (PrimaryFrameCorners == null || PrimaryFrameCorners.Count < 3)
            {
                return default(ABox3);
            }
            // The box is spanned by frame corners 2 and 0 after they are mapped into the secondary
            // frame.
            return new ABox3(TransformToSecondaryCoordinates(PrimaryFrameCorners[2]), 
                             TransformToSecondaryCoordinates(PrimaryFrameCorners[0]));
        }

        /// <summary>
        /// Updates the secondary view display title font, so that it has the same width as the primary view jaw name
        /// </summary>
        public void UpdateDisplayTitleWidth()
        {
            // Delegates to the secondary view control.
            _secondaryViewControl.UpdateDisplayTitleWidth();
        }

        /// <summary>
        /// Adds two toggles labelled from the translation table and showing their current state.
        /// Each is keyed by a setting type, and the remove method below removes them by those same
        /// keys.
        /// </summary>
        public void AddJawRidgeSplineCurveControllerMenuItems()
        {
            if (_secondaryViewControl != null)
            {
                _secondaryViewControl.AddMenuItem(ConfigBase.Translation["DentalProcessors.JawRidgeDefinitionProcessor.AutomaticCurveDetectionCheckBox.Label.Text"], new System.EventHandler(ToggleAutomaticPanoramicCurveDetection_Click), AutomaticPanoramicCurveDetection, ImplantPlanningViewSettingType.AutomaticPanoramicCurveDetection); 
                _secondaryViewControl.AddMenuItem(ConfigBase.Translation["DentalProcessors.JawRidgeDefinitionProcessor.ViewFlipped.Button.Text"], new System.EventHandler(ToggleFlip_Click), IsFlipped, ImplantPlanningViewSettingType.Flip); 
            }
        }

        public void RemoveJawRidgeSplineCurveControllerMenuItems()
        {
            if (_secondaryViewControl != null)
                {
                _secondaryViewControl.RemoveMenuItem(ImplantPlanningViewSettingType.AutomaticPanoramicCurveDetection);
                _secondaryViewControl.RemoveMenuItem(ImplantPlanningViewSettingType.Flip);
            }
        }

        /// <summary>
        /// Updates the direction up vector of all axis aligned planning views and updates them accordingly
        /// </summary>
        public void UpdateAlignedViewDirections()
        {
            // Only direction-aligned views that already have a cut texture are updated.
            if (!ImplantPlanningViewTypeCollection.DirectionAligned.Contains(ImplantPlanningViewType) || CutTextureObject == null)
                return;

            // Axis index 2 of the default axes for this view type becomes the normal, and index 1
            // becomes the up direction.
            SecondaryNormal = ImplantPlanningHelper.GetDefaultAxisOfImplantPlanningViewType(this, 2);
            SecondaryDirectionUp = ImplantPlanningHelper.GetDefaultAxisOfImplantPlanningViewType(this, 1);

            // The cut texture in the primary scene is updated from the new directions before the
            // visualization mode is written into its "mode" shader parameter.
            UpdateCutTextureInScenePrimary();

            CutTextureObject.SetRenderEffectParameter("mode", (int)DicomVisualizationMode);

            // Both panorama intersection markers are disposed and set to null before
            // InitializeRectanglePatchForPanoramaIntersection runs. The view is then updated.
            if (_viewIntersectionMarkerPanorama_Primary != null)
            {
                _viewIntersectionMarkerPanorama_Primary.Dispose();
                _viewIntersectionMarkerPanorama_Primary = null;
            }
            if (_viewIntersectionMarkerPanorama_Secondary != null)
            {
                _viewIntersectionMarkerPanorama_Secondary.Dispose();
                _viewIntersectionMarkerPanorama_Secondary = null;
            }

            InitializeRectanglePatchForPanoramaIntersection();

            UpdateView(true);
        }

        /// <summary>
        /// Adjusts the cut texture size to minimally cover the dicom object
        /// </summary>
        /// <param name="additionalScaleFactor">Additional factor to scale by to either have a safety margin to the dicom object or to ensure not covering the whole dicom object</param>
        public void AdjustCutTextureSizeToCoverDicomObject(double additionalScaleFactor = 1.05)
        {
            // The method needs a live dicom object, a finite secondary center and planning data;
            // otherwise the cut texture size is left unchanged.
            if (DicomObject == null || DicomObject.IsDisposedViewerObject || SecondaryCenter.isNaN_Or_Infinity || Jaw == null || Jaw.ImplantPlanningData == null)
                return;

            double tmin = 0.0;
            double tmax = 0.0;
            double maxExtentOfDicomObjectAlongSecondaryDirectionUp = double.NegativeInfinity;
            double maxExtentOfDicomObjectAlongSecondaryDirectionRight = double.NegativeInfinity;
            // Aligned and Custom views first recenter on the dicom center. A Top view with jaw
            // ridge modification allowed and a valid primary cut plane instead uses the projection
            // of the dicom box center onto that plane.
            if (ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom.Contains(ImplantPlanningViewType))
            {
                SecondaryCenter = Jaw.ImplantPlanningData.DicomCenter;
                if (ImplantPlanningViewType == ImplantPlanningViewType.Top)
                {
                    if (ImplantPlanningHelper.AllowJawRidgeModification == true && ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                    {
                        CPlane cutPlane = ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.PrimaryCutPlane;
                        if (cutPlane.IsValid)
                        {
                            cutPlane = ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.PrimaryCutPlane;
                            SecondaryCenter = cutPlane.projectPoint(DicomObject.BoundingBoxO.Center);
                        }
                    }
                }
            }

            // Rays leave the center along up and right and then along their opposites. The largest
            // exit distance tmax in each axis is kept as that axis's half extent.
            var rayUp = new Ray(SecondaryCenter, SecondaryDirectionUp);
            var rayRight = new Ray(SecondaryCenter, SecondaryDirectionRight);

            if (DicomObject.BoundingBoxO.IntersectRay(rayUp, ref tmin, ref tmax))
            {
                maxExtentOfDicomObjectAlongSecondaryDirectionUp = Math.Max(maxExtentOfDicomObjectAlongSecondaryDirectionUp, tmax);
            }
            rayUp.Direction *= -1; // Mirror to get the other direction
            if (DicomObject.BoundingBoxO.IntersectRay(rayUp, ref tmin, ref tmax))
            {
                maxExtentOfDicomObjectAlongSecondaryDirectionUp = Math.Max(maxExtentOfDicomObjectAlongSecondaryDirectionUp, tmax);
            }
            if (DicomObject.BoundingBoxO.IntersectRay(rayRight, ref tmin, ref tmax))
            {
                maxExtentOfDicomObjectAlongSecondaryDirectionRight = Math.Max(maxExtentOfDicomObjectAlongSecondaryDirectionRight, tmax);
            }
            rayRight.Direction *= -1; // Mirror to get the other direction
            if (DicomObject.BoundingBoxO.IntersectRay(rayRight, ref tmin, ref tmax))
            {
                maxExtentOfDicomObjectAlongSecondaryDirectionRight = Math.Max(maxExtentOfDicomObjectAlongSecondaryDirectionRight, tmax);
            }

            // Both extents start at negative infinity. If the rays along an axis hit the box in
            // neither direction, that extent stays infinite and the method returns without
            // changing the height.
            if (double.IsInfinity(maxExtentOfDicomObjectAlongSecondaryDirectionUp) || double.IsInfinity(maxExtentOfDicomObjectAlongSecondaryDirectionRight))
                return;

            double maxExtentOfDicomObjectAlongSecondary = Math.Max(maxExtentOfDicomObjectAlongSecondaryDirectionUp, maxExtentOfDicomObjectAlongSecondaryDirectionRight);
            // This is the width-to-height ratio of the dicom object as seen from the center.
            double ratioInSecondary = maxExtentOfDicomObjectAlongSecondaryDirectionRight / maxExtentOfDicomObjectAlongSecondaryDirectionUp;

            // When both the texture and the dicom object are wider than tall, the half extent is
            // divided by the smaller of the two ratios. For example, up 50 and right 100 give half
            // extent 100 and ratio 2. With a texture ratio of 1.5 this becomes 100 / 1.5 ≈ 66.7,
            // and with the default factor the height is 2 × 66.7 × 1.05 ≈ 140.
            if (CutTextureWidthToHeightRatio > 1)
            {
                if (ratioInSecondary > 1)
                    maxExtentOfDicomObjectAlongSecondary /= Math.Min(CutTextureWidthToHeightRatio, ratioInSecondary);
            }

            // A zero, negative, NaN or infinite factor throws only when a debugger is attached.
            // Otherwise the method falls back to 1.05.
            if (additionalScaleFactor <= 0 || double.IsNaN(additionalScaleFactor) || double.IsInfinity(additionalScaleFactor))
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    throw new Exception("Dear developer: Why is the additional scale factor invalid?");
                additionalScaleFactor = 1.05;
            }

            // The factor multiplies the full height, twice the half extent, so a factor below 1
            // leaves part of the dicom object uncovered.
            CutTextureHeight = 2 * maxExtentOfDicomObjectAlongSecondary * additionalScaleFactor;

            if (ImplantPlanningViewType == ImplantPlanningViewType.Custom)                      
                PositionCustomViewHelperObjects(); // Adjust the position of the helper objects of the dynamic Custom view
        }

        public bool IsMeasurementFromThisView(Measurement measurement)
        {
            // Invalid measurements, and measurements whose stored view type differs from this
            // view's type, are rejected.
            if (!measurement.IsValid)
                return false;
            if (measurement.MeasurementViewInformation.ViewType != (int)ImplantPlanningViewType)
                return false;
            // Implant-dependent views also match the owner. Implant information needs this view's
            // part to be a planning implant with the same tooth number, and anchor pin information
            // needs an anchor pin with the same pin index. Any other information type is accepted
            // once the view type matches.
            if (IsImplantDependent)
                if (measurement.MeasurementViewInformation is ImplantDependentMeasurementViewInformation implantDependentViewInfo)
                {
                    if (!(ImplantToothPart is PlanningImplant implantOfThisView))
                        return false;
                    return (implantOfThisView.Tooth?.ToothNumber == implantDependentViewInfo.ToothNumber);
                }
                else if (measurement.MeasurementViewInformation is AnchorPinDependentMeasurementViewInformation anchorDependentViewInfo)
                {
                    if (!(ImplantToothPart is AnchorPin anchorPinOfThisView))
                        return false;
                    return anchorPinOfThisView.PinIndex == anchorDependentViewInfo.PinIndex;

                }

            return true;
        }

        /// <summary>
        /// The scaled size is the unscaled extents along front, left and top times the current
        /// scaling factor.
        /// </summary>
        private Vec3 OrientationPreviewDicomObjectSize => _orientationPreviewDicomObjectSizeUnscaled * OrientationPreviewDicomObjectScalingFactor;

        private DicomScan OrientationPreviewDicomObject
        {
            get
            {
                // The preview is built on first access, and only for non-panoramic views that have
                // a jaw, dicom settings and planning data. If the primary dicom object is missing,
                // null is returned and nothing is cached, so a later access can try again.
                if (_orientationPreviewDicomObject == null && !IsPanoramic && Jaw != null && Jaw.DicomDataSettings != null && Jaw.ImplantPlanningData != null)
                {
                    if (PrimaryDicomObject == null)
                        return null;
                    _orientationPreviewDicomObject = new DicomScan(SceneSecondary);
                    // The preview is a voxelation object made from the primary and placed in the
                    // secondary scene. It shares the primary render material and draws in x-ray
                    // mode on top of other objects, with no mouse collision and no serialization.
                    _orientationPreviewDicomObject.SetObject3D(new VoxelationObject(SceneSecondary, PrimaryDicomObject));
                    _orientationPreviewDicomObject.RenderMaterial = PrimaryDicomObject.RenderMaterial;
                    _orientationPreviewDicomObject.IsAddedToViewer = true;
                    _orientationPreviewDicomObject.Visible = true;
                    _orientationPreviewDicomObject.MatrixToWorld = Matrix4.Scaling(OrientationPreviewDicomObjectScalingFactor);
                    _orientationPreviewDicomObject.VisualizationType = DentalBaseDotNet.VoxelationObject.VisualizationMode.XRay;
                    _orientationPreviewDicomObject.IsMouseCollider = MouseColliderState.No;
                    _orientationPreviewDicomObject.SerializationDisabled = true;
                    _orientationPreviewDicomObject.FastPreview = false;
                    _orientationPreviewDicomObject.DrawZTop = true;
                    _orientationPreviewDicomObject.IsoOuterOpacity = 0;
                    _orientationPreviewDicomObject.StippleAlpha = false;
                    // If the jaw plane is invalid, the world X, Y and Z axes stand in for the jaw
                    // front, left and top axes.
                    Vec3 frontAxis = Jaw.ImplantPlanningData.JawPlane.isValid()? Jaw.ImplantPlanningData.JawAxisFront : Vec3.AxisX;
                    Vec3 leftAxis = Jaw.ImplantPlanningData.JawPlane.isValid() ? Jaw.ImplantPlanningData.JawAxisLeft : Vec3.AxisY;
                    Vec3 topAxis = Jaw.ImplantPlanningData.JawPlane.isValid() ? Jaw.ImplantPlanningData.JawAxisTop : Vec3.AxisZ;
                    // The unscaled size is the primary bounding box's extent along each of the
                    // three axes. The scaling factor below divides by its z component.
                    _orientationPreviewDicomObjectSizeUnscaled = new Vec3(ImplantPlanningHelper.GetExtentOfBoxAlongDirection(PrimaryDicomObject.BoundingBoxO, frontAxis), ImplantPlanningHelper.GetExtentOfBoxAlongDirection(PrimaryDicomObject.BoundingBoxO, leftAxis), ImplantPlanningHelper.GetExtentOfBoxAlongDirection(PrimaryDicomObject.BoundingBoxO, topAxis));
                    // The handler is subscribed when the preview is created.
                    Jaw.DicomDataSettings.DensityReferenceChanged += new DentalData.DicomDataSettings.ReferenceChangedEventHandler(DicomDataSettings_DensityReferenceChanged);
                    // When a bone density reference exists, it becomes the preview's iso
                    // threshold. From then on UpdateVisualizationParametersFromPrimaryDicomObject
                    // no longer copies the primary threshold into the preview.
                    _orientationPreviewDicomObjectThreshold = PrimaryDicomObject.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Bone);
                    if (_orientationPreviewDicomObjectThreshold.HasValue)
                        _orientationPreviewDicomObject.IsoInnerThreshold = _orientationPreviewDicomObjectThreshold.Value;
                }
                return _orientationPreviewDicomObject;
            }
            set
            {
                // Assigning null makes the next read rebuild the preview and run the creation
                // steps again, including the event subscription.
                _orientationPreviewDicomObject = value;
            }
        }

        /// <summary>
        /// This is the largest of the three scaled extents.
        /// </summary>
        private double OrientationPreviewMaximumExtent => Math.Max(OrientationPreviewDicomObjectSize.x, Math.Max(OrientationPreviewDicomObjectSize.y, OrientationPreviewDicomObjectSize.z));

        private double OrientationPreviewDicomObjectScalingFactor
        {
            get
            {
                // The factor makes the preview's top-axis extent equal to
                // _orientationPreviewProportion of the cut texture height. For example, with a
                // height of 140, a proportion of 0.2 and an unscaled z of 70, the factor is 0.4.
                // It falls back to 0.01 when the height or the size is unusable.
                if (!double.IsNaN(CutTextureHeight) && CutTextureHeight > 0 && !_orientationPreviewDicomObjectSizeUnscaled.isNaN_Or_Infinity)
                    return CutTextureHeight * _orientationPreviewProportion / _orientationPreviewDicomObjectSizeUnscaled.z;
                return 0.01;
            }
        }

    }

}
