using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalProcessors;
using DentalProcessors.Helpers.SubProcessors;
using DentalProcessors.Models.Interface;
using Attenuation = DentalProcessors.Models.Interface.Attenuation;

namespace DentalHelperLib
{
    /// <summary>
    /// A class that handles view operations for implant planning.
    /// It provides all the functionality required to scroll through the dicom pictures obtained from DentalScanProcessor.
    /// It also allows for adjusting the view on different planes (in implant dental planning perspective).
    /// </summary>
    public partial class ImplantPlanningView
    {
        #region partial methods

        /// <summary>
        /// Method that updates all visualization parameters of DicomObject in SceneSecondary(!) according to values of PrimaryDicomObject, and of PrimaryDicomObject as well.
        /// </summary>
        public void UpdateVisualizationParametersFromPrimaryDicomObject()
        {
            if (SceneSecondary == null || PrimaryDicomObject == null || DicomObject == null)
                return;
            // The preview follows the primary threshold only when it has no density reference of
            // its own.
            if (_orientationPreviewDicomObjectThreshold.HasValue == false && OrientationPreviewDicomObject != null)
                OrientationPreviewDicomObject.IsoInnerThreshold = PrimaryDicomObject.IsoInnerThreshold;
            // The panorama takes only the X-ray black level. Other views take the gradient
            // contrast, which is also pushed to both cut textures as the "gradient_weight" shader
            // parameter.
            if (IsPanoramic == true)
                DicomObject.XRayBlacklevel = PrimaryDicomObject.XRayBlacklevel;
            else
            {
                DicomObject.FalseColorGradientContrast = PrimaryDicomObject.FalseColorGradientContrast;
                if (CutTextureObject != null)
                    CutTextureObject.SetRenderEffectParameter("gradient_weight", (double)PrimaryDicomObject.FalseColorGradientContrast);
                if (CutTextureObjectPrimary != null)
                    CutTextureObjectPrimary.SetRenderEffectParameter("gradient_weight", (double)PrimaryDicomObject.FalseColorGradientContrast);
            }
            DicomObject.CurrentWindow = PrimaryDicomObject.CurrentWindow;
            DicomObject.SolidHighlightValue = PrimaryDicomObject.SolidHighlightValue;
            DicomObject.SolidHighlightWidth = PrimaryDicomObject.SolidHighlightWidth;
            if (_xRayThresholdMenuSlider != null)
            {
                // The slider range and value are the primary X-ray range and black level,
                // truncated to int.
                _xRayThresholdMenuSlider.Maximum = (int)PrimaryDicomObject.XRayRange.Max;
                _xRayThresholdMenuSlider.Minimum = (int)PrimaryDicomObject.XRayRange.Min;
                _xRayThresholdMenuSlider.Value = (int)PrimaryDicomObject.XRayBlacklevel;
            }
            // While the user is dragging brightness or contrast, the sliders are not rewritten
            // from the helper, so the drag is not fought.
            if (_isBrightnessContrastChangingNow == false)
            {
                if (_brightnessMenuSlider != null)
                    _brightnessMenuSlider.Value = _dicomBrightnessContrastHelper.RelativeBrightness1000;
                if (_contrastMenuSlider != null)
                    _contrastMenuSlider.Value = _dicomBrightnessContrastHelper.RelativeContrast1000;
            }
            SceneSecondary.EnforceDrawSoon();
        }

        /// <summary>
        /// Obtains the angle of the CutTexture (in radians) such that the cross section through the currently manipulated tooth part goes through paramter pointToIntersect.
        /// </summary>
        /// <param name="pointToIntersect">The point that the currently manipulated tooth part should intersect.</param>
        /// <param name="initialize">Flag that controls whether the current cut texture rotation angle is new or not.</param>
        /// <returns>The angle of cross section view such that the currently manipulated tooth part pass throug <paramref name="pointToIntersect"/>; double.NaN if <see cref="ImplantPlanningViewType"/> is not ImplantCrossSection.</returns>
        public double GetCutTextureRotationAngleForImplantCrossSectionViewIntersectingPoint(Vec3 pointToIntersect, bool initialize = true)
        {
            // NaN is returned for non-cross-section views and whenever the directions, planning
            // data or manipulated part are missing.
            if (ImplantPlanningViewType != ImplantPlanningViewType.ImplantCrossSection && ImplantPlanningViewType != ImplantPlanningViewType.ImplantCrossSection2)
                return double.NaN;
            if (SecondaryDirectionsDefined == false || Jaw == null || Jaw.ImplantPlanningData == null || ImplantToothPart == null)
                return double.NaN;
            double toothSide = ImplantToothPart.Tooth.ToothNumber > 30 ? 1 : -1; // 1 for lower jaw and -1 for upper jaw
            Vec3 jawTop = ManipulationDirection == ImplantPlanningViewManipulationDirection.RightLeft ? SecondaryDirectionUp : SecondaryDirectionRight;
            // For anchor pins the pin's occlusal axis replaces the view direction as the rotation
            // axis.
            if (ImplantToothPart is DentalData.ImplantPlanning.AnchorPin)
                jawTop = ImplantAxisOcclusal;
            // If the point lies on the line through the part centre along jawTop, this cross
            // product is zero and the angle below has no defined direction.
            Vec3 vecFromToothToIntersectionPoint = jawTop.Cross(pointToIntersect - ImplantToothPart.GetCenter()); // The points lies on the line going from the middle of the tooth to the intersection point - the vector from main tooth/implant to the intersection point is a multiple of it
            // ImplantCrossSection always measures from the first reference. ImplantCrossSection2
            // uses it only when initialize is true; on later calls it uses the perpendicular
            // reference in the else branch.
            if (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || initialize)
            { // the beginning cut texture angle must lay in the plane defined by axis of implant and Jaw.ImplantPlanningData.JawAxisFront
                if (ImplantToothPart is DentalData.ImplantPlanning.AnchorPin)
                {
                    Vec3 zeroAngle1 = ImplantAxisOcclusal;
                    zeroAngle1 = zeroAngle1.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop);
                    return zeroAngle1.CalculateInnerAngleRightHandedUnsigned(vecFromToothToIntersectionPoint, jawTop);
                }
                // The cross-section starts either along the implant's mesial axis or along the
                // jaw's front axis.
                Vec3 zeroAngle = AlignImplantDependentViewToImplant == true ? ImplantAxisMesial : Jaw.ImplantPlanningData.JawAxisFront;
                return zeroAngle.CalculateInnerAngleRightHandedUnsigned(vecFromToothToIntersectionPoint, jawTop);
            }
            else
            { // the beginning cut texture angle must lay in the plane defined by axis of implant and Jaw.ImplantPlanningData.JawAxisLeft
                if (ImplantToothPart is DentalData.ImplantPlanning.AnchorPin)
                {
                    Vec3 zeroAngle2 = ImplantAxisOcclusal;
                    // occlusal × (occlusal × top) lies in the plane of the occlusal and jaw-top
                    // axes and is perpendicular to the occlusal axis.
                    zeroAngle2 = zeroAngle2.Cross(ImplantAxisOcclusal.Cross(ImplantToothPart.Jaw.ImplantPlanningData.JawAxisTop));
                    return zeroAngle2.CalculateInnerAngleRightHandedUnsigned(vecFromToothToIntersectionPoint, jawTop);
                }
                // The operand order is swapped between jaws. Since a × b = −(b × a), the zero
                // direction for the lower jaw is the opposite of the upper one.
                if (toothSide < 0)
                {
                    Vec3 zeroAngle = ImplantAxisMesial;
                    zeroAngle = zeroAngle.Cross(SecondaryDirectionUp);
                    return zeroAngle.CalculateInnerAngleRightHandedUnsigned(vecFromToothToIntersectionPoint, jawTop);
                }
                else
                {
                    Vec3 zeroAngle = SecondaryDirectionUp;
                    zeroAngle = zeroAngle.Cross(ImplantAxisMesial);
                    return zeroAngle.CalculateInnerAngleRightHandedUnsigned(vecFromToothToIntersectionPoint, jawTop);
                }
            }
        }

        /// <summary>
        /// Method converts the <paramref name="opiSecondary"/> when <paramref name="opiSecondary"/> is in the coordinates of secondary scene to the coordinates of primary scene.
        /// </summary>
        /// <param name="opiSecondary"><see cref="ObjectPartInfo"/> that is in the coordinates of secondary scene.</param>
        /// <returns>The <see cref="ObjectPartInfo"/> converted to the equivalent in main scene; <c>null</c> if something is wrong.</returns>
        public virtual ObjectPartInfo ConvertObjectPartInfoFromSecondaryScene(ObjectPartInfo opiSecondary)
        {
            if (opiSecondary == null || opiSecondary.ViewerObject == null)
                return null;
            // The secondary cut texture stands for the primary DICOM object. Every other object is
            // mapped through GetPrimary, and unmapped objects yield null.
            ViewerObject primaryEquivalent = opiSecondary.ViewerObject == CutTextureObject ? PrimaryDicomObject : GetPrimary(opiSecondary.ViewerObject);
            if (primaryEquivalent != null)
            {
                // Only the panorama needs a coordinate conversion; other views share global
                // coordinates with the primary scene. The ray is copied unchanged in both cases.
                return new ObjectPartInfo(primaryEquivalent, true, IsPanoramic == false ? opiSecondary.LocationGlobal : GetPrimaryCoordinate(opiSecondary.LocationGlobal, ProjectionOption.NoProjection))
                {
                    RayGlobal = opiSecondary.RayGlobal
                };
            }
            return null;
        }

        /// <summary>
        /// Returns if the specified <see cref="ToothPart"/> should be drawn as 3d object (mode 2 for <see cref="ToothPart.IsDrawWithOutliningOnlyInSecondaryViews"/> or mode 0 in all other cases) or with outlining (mode 4) in the 3doutlining or all views.
        /// </summary>
        /// <param name="tp">The <see cref="ToothPart"/> that should be drawn.</param>
        /// <returns>Flag that specify if the <paramref name="tp"/> should be drawn as 3d object (mode 2 or mode 0) or with outlining (mode 4).</returns>
        public bool Draw3DObjectInOutliningMode(ToothPart tp)
        {
            if (tp == null)
                return false;
            if (IsPanoramic == true)
                return (DicomVisualizationMode == VoxelationObject.VisualizationMode.OUTLINING_S) ? false : true;
            if (ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews.Contains(tp.PartType) == true)
                return true;
            // The manipulated implant in a cross-section view can be forced to 3D. This takes
            // precedence over the view list below but not over the part types above.
            if (this._drawImplantInImplantCrossSectionViewIn3DMode && (ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2))
            {
                if (this.GetPrimary(tp) == this.ImplantToothPart)
                    return false;
            }
            if (ImplantPlanningViewTypeCollection.AllowOnlyOutliningModeInThisViews.Contains(ImplantPlanningViewType))
                return true;
            return ToothPartTypeCollection.DrawableAs3dOrOutliningInSecondaryViews.Contains(tp.PartType);
        }

        /// <summary>
        /// Method updates <see cref="ImplantPlanningNerveObject.AllowManipulation"/> of both mandibular nerve (<see cref="ImplantPlanning.ImplantPlanningHelper.LeftNerve"/> and <see cref="ImplantPlanning.ImplantPlanningHelper.RightNerve"/>) - allows the manipulation if the current view is one of the <see cref="PanoramicCutViewVisualizationModes"/>.
        /// </summary>
        void UpdateMandibularNerveManipulationFlag()
        {
            if (IsPanoramic == false || Jaw == null || Jaw.ImplantPlanningData == null)
                return;
            var leftNerve = ImplantPlanningHelper.LeftNerve;
            var rightNerve = ImplantPlanningHelper.RightNerve;
            var leftSecondary = leftNerve != null ? GetSecondary(leftNerve) : null;
            // The type test already rejects null. Both nerves are unlocked only in the panoramic
            // cut visualization modes.
            if (leftSecondary != null && leftSecondary is ImplantPlanningNerveObject)
                (leftSecondary as ImplantPlanningNerveObject).AllowManipulation = PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode);
            var rightSecondary = rightNerve != null ? GetSecondary(rightNerve) : null;
            if (rightSecondary != null && rightSecondary is ImplantPlanningNerveObject)
                (rightSecondary as ImplantPlanningNerveObject).AllowManipulation = PanoramicCutViewVisualizationModes.Contains(DicomVisualizationMode);
        }

        /// <summary>
        /// This method remove all tooth part representations from <see cref="Viewer.ViewerObjects"/> list of secondary scene that are no longer in the list of tooth parts of current <see cref="Jaw"/> (then calls <see cref="AddObject"/> method on all tooth parts), and calls <see cref="InitializeSecondaryView"/>
        /// This is useful when <see cref="Jaw"/> object is recreated from some data and old list of tooth parts needs to be removed and/or new added.
        /// Specially the GUID of ToothParts in the old list could be equal to GUID of the new list, so adding the new ones can fail.
        /// </summary>
        public void ResynchronizeToothPartsAndReinitializeView()
        {
            if (Jaw == null || SceneSecondary == null)
                return;
            // Secondary tooth parts without a primary are dropped. Pairs where either side is
            // disposed are removed through RemoveObject, so the AddObject loop below can recreate
            // them. Removal comes first so that reused GUIDs do not collide when adding.
            foreach (ViewerObject vo in SceneSecondary.ViewerObjects)
            {
                if (vo is ToothPart secondaryToothPart)
                {
                    ViewerObject primaryToothPart = GetPrimary(secondaryToothPart);
                    if (primaryToothPart == null)
                        SceneSecondary.RemoveObject(secondaryToothPart, true);
                    else if (primaryToothPart.IsDisposedViewerObject || secondaryToothPart.IsDisposedViewerObject)
                        RemoveObject(primaryToothPart);
                }
            }
            foreach (ToothPart ptp in Jaw.AllParts)
                AddObject(ptp);
            InitializeSecondaryView();
        }

        /// <summary>
        /// This method is called by <see cref="ImplantPlanningProcessor"/> for each secondary * <see cref="ImplantPlanningView"/> objects when <see cref="Jaw.MatrixToWorld"/> (and all it's child objects and <see cref="PrimaryDicomObject.MatrixToWorld"/>) was transformed.
        /// </summary>
        /// <param name="transformationOfPrimaryDicomObject">The matrix used to transform <see cref="PrimaryDicomObject"/> (and <see cref="Jaw"/> and all tooth parts) to it's new position.</param>
        public void UpdateViewAfterPrimaryDicomObjectWasTransformed(Matrix4 transformationOfPrimaryDicomObject)
        {
            // A zero, NaN or infinite transform is ignored, leaving the view as it was.
            if (Jaw == null || Jaw.ImplantPlanningData == null || transformationOfPrimaryDicomObject.isNaN_Or_Infinity || transformationOfPrimaryDicomObject.isZero)
                return;
            // Update dicom object in view
            if (IsPanoramic == false)
            { // if the view is an axial one - transform the DicomObject that is used for panoramic rectangle intersection
                // Only the axial-type DicomObject is moved. The secondary centre, normal and up
                // are then marked undefined with NaN before InitializeSecondaryView runs below.
                DicomObject.MatrixToWorld *= transformationOfPrimaryDicomObject;
                SecondaryCenter = Vec3.NaN;
                SecondaryNormal = Vec3.NaN;
                SecondaryDirectionUp = Vec3.NaN;
            }
            else // if the view is rectangle one - update the pretransform matrix in secondary
            {
                // In the panorama each secondary tooth part is given its primary's new world
                // matrix as the shader pretransform.
                foreach (ViewerObject vo in SceneSecondary.ViewerObjects)
                {
                    if (GetPrimary(vo) is ToothPart primaryToothPart && vo is ToothPart toothPart)
                        toothPart.SetRenderEffectParameter("pretransform_matrix", primaryToothPart.MatrixToWorld);
                }
            } // when panoramic view - the dicom object is same (just different visualization)
            InitializeSecondaryView();
        }

        /// <summary>
        /// Method transforms given vector in space (transformation from global space to the local one defined by current <see cref="ImplantPlanningView"/> view.
        /// </summary>
        /// <param name="vec">The vector that needs to be transformed.</param>
        /// <returns>The transformed vector <c>TransformMatrix * vec</c>.</returns>
        public Vec3 TransformToSecondaryCoordinates(Vec3 vec)
        {
            return TransformMatrix * vec;
        }

        /// <summary>
        /// Method transforms given vector in current view space to the one in main space.
        /// </summary>
        /// <param name="vec">The vector that needs to be transformed.</param>
        /// <returns>The transformed vector <c>TransformMatrix.Inverse() * vec</c>.</returns>
        Vec3 TransformToMainCoordinates(Vec3 vec)
        {
            // The inverse is recomputed on every call.
            return TransformMatrix.Inverse() * vec;
        }

        /// <summary>
        /// When called, it configure the <paramref name="spaceRuler"/> to be implant view specific and initialize it with values.
        /// </summary>
        /// <param name="spaceRuler">The <see cref="SpaceRuler"/> that needs to be configured in the implant view specific way.</param>
        public void ConfigureSpaceRuler(IConfigurableSpaceRuler spaceRuler)
        {
            spaceRuler.IsZSliderVisible = false;
            spaceRuler.IsConvertToAnnotationButtonEnabled = false;
            // The ruler measures in the view's secondary space and maps results back with the
            // inverse.
            spaceRuler.TransformCoordinates = TransformToSecondaryCoordinates;
            spaceRuler.TransformBackCoordinates = TransformToMainCoordinates;
            spaceRuler.GetSliderMinMaxBox = GetMinMaxBoxInSecondaryCoordinates;
            spaceRuler.SetTextObjectOffset = SetTextObjectOffset;
        }

        /// <summary>
        /// Current position that is manipulated in current <see cref="ImplantPlanningView"/> view - used in <see cref="ManipulationSlider"/>
        /// </summary>
        /// <value>Depends on the <see cref="ImplantPlanningViewType"/>. For panorama view - <c>z</c> coordinate of secondary global coordinates of <see cref="SecondaryCenter"/> of <see cref="CutTexture"/>. Returns <c>0</c> for special type of view that cannot be manipulated. In case of <see cref="ImplantPlanningViewType.SplineCut"/> or <see cref="ImplantPlanningViewType.SplineTangent"/> the return value is the position of current spline cut.</value>
        public double CurrentManipulationPosition
        {
            get
            {
                switch (ImplantPlanningViewType)
                {
                    case ImplantPlanningViewType.Panorama:
                    case ImplantPlanningViewType.Top:
                    case ImplantPlanningViewType.Side:
                    case ImplantPlanningViewType.Front:
                    case ImplantPlanningViewType.ImplantAxial:
                    case ImplantPlanningViewType.Custom:
                        // For planar views the position is the depth (z) of the centre in
                        // secondary coordinates.
                        return TransformToSecondaryCoordinates(SecondaryCenter).z;
                    case ImplantPlanningViewType.SplineCut:
                    case ImplantPlanningViewType.SplineTangent:
                        return CutTexturePosition;
                    case ImplantPlanningViewType.ImplantCrossSection:
                    case ImplantPlanningViewType.ImplantCrossSection2:
                        // For cross sections the position is the rotation angle in radians.
                        return CutTextureRotationAngle;
                    default:
                        return 0;
                }
            }
            set
            {
                switch (ImplantPlanningViewType)
                {
                    case ImplantPlanningViewType.Panorama:
                    case ImplantPlanningViewType.Top:
                    case ImplantPlanningViewType.Side:
                    case ImplantPlanningViewType.Front:
                    case ImplantPlanningViewType.ImplantAxial:
                    case ImplantPlanningViewType.Custom:
                        // This is captured before moving and is old minus new. Example: moving
                        // from 12 to 10 reports 2 to OnCutRectangleOfAlignedViewMoved.
                        double positionChange = CurrentManipulationPosition - value;
                        // A single pass through the inverse transform can leave a rounding
                        // residual, so the centre is re-projected until its secondary z is within
                        // _epsilon of the target. Its secondary x and y are kept, so only the
                        // depth changes.
                        while (Math.Abs(TransformToSecondaryCoordinates(SecondaryCenter).z - value) > _epsilon)
                        {
                            Vec3 tmp = TransformToSecondaryCoordinates(SecondaryCenter);
                            SecondaryCenter = TransformToMainCoordinates(new Vec3(tmp.x, tmp.y, value));
                        }
                        if (ImplantPlanningViewTypeCollection.DirectionAligned.Contains(ImplantPlanningViewType))
                            OnCutRectangleOfAlignedViewMoved?.Invoke(this, positionChange);
                        if (ImplantPlanningViewType == ImplantPlanningViewType.Custom)
                            PositionCustomViewHelperObjects();
                        break;
                    case ImplantPlanningViewType.SplineCut:
                    case ImplantPlanningViewType.SplineTangent:
                        CutTexturePosition = value;
                        break;
                    case ImplantPlanningViewType.ImplantCrossSection:
                    case ImplantPlanningViewType.ImplantCrossSection2:
                        CutTextureRotationAngle = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Simple method that set the value of property <see cref="CurrentManipulationPosition"/> according to given point. This point can then be updated in secondary views at the right places.
        /// </summary>
        /// <param name="point">The point for which the current manipulation slider should be updated.</param>
        public void SetCurrentManipulationPositionFromPoint(Vec3 point)
        {
            switch (ImplantPlanningViewType)
            {
                default:
                    return;
                case ImplantPlanningViewType.Panorama:
                case ImplantPlanningViewType.Top:
                case ImplantPlanningViewType.Side:
                case ImplantPlanningViewType.Front:
                case ImplantPlanningViewType.ImplantAxial:
                case ImplantPlanningViewType.Custom:
                    CurrentManipulationPosition = TransformToSecondaryCoordinates(point).z;
                    break;
                case ImplantPlanningViewType.SplineCut:
                case ImplantPlanningViewType.SplineTangent:
                    // The nearest render points of the ridge spline are converted into the curve
                    // parameter used as CutTexturePosition.
                    int hi = -1, lo = -1;
                    Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(point, ref hi, ref lo);
                    CurrentManipulationPosition = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetPointParameterBetween0And1(hi, lo);
                    break;
                case ImplantPlanningViewType.ImplantCrossSection:
                case ImplantPlanningViewType.ImplantCrossSection2:
                    double angle = GetCutTextureRotationAngleForImplantCrossSectionViewIntersectingPoint(point, false);
                    // The plane through the axis is the same at angle a and at a + π, so both
                    // candidates are valid. The one nearer the current angle is kept so the view
                    // does not jump by half a turn. Example: current 0.2, computed 3.4, shifted
                    // 3.4 − π ≈ 0.258. The differences are 3.2 and 0.058, so 0.258 is chosen.
                    double angleShifted = (angle > Math.PI) ? angle - Math.PI : angle + Math.PI;
                    double diff = Math.Abs(CutTextureRotationAngle - angle);
                    double diffShifted = Math.Abs(CutTextureRotationAngle - angleShifted);
                    CutTextureRotationAngle = (diff > diffShifted) ? angleShifted : angle;
                    break;
            }
        }

        /// <summary>
        /// Method that sets given offset (in global space) to given text annotation from main view and also to it's secondary view representation so that the text remains at the same place after switching between these views.
        /// </summary>
        /// <param name="textObject">The text object that should be moved around (visible only in primary view).</param>
        /// <param name="additionalOffset">Additional offset (in millimeters) to be set to the <paramref name="textObject"/> object; it is defined so that:
        /// If <c>additionalOffset.x</c> is lower or equal to <c>0</c> and it is a <see cref="PanoramicRuler"/> then the location of the object to set is minimum point that is still intersecting the panoramic rectangle.
        /// Otherwise: The value is added to the left point on the baseline of the object (this object represent left circle at the tooltip). <c>0</c> means the center point of the circle is exactly in the middle of current baseline, the default X offset is <c>(1,0,0)</c></param>
        void SetTextObjectOffset(TextObject textObject, Vec3 additionalOffset)
        {
            if (!(GetSecondary(textObject) is TextObject secondaryTextObject) || textObject == null)
                return;
            // Height is the secondary y distance between box corners 0 and 2.
            double height = Math.Abs(TransformToSecondaryCoordinates(secondaryTextObject.BoundingBoxO.Corners[2]).y - TransformToSecondaryCoordinates(secondaryTextObject.BoundingBoxO.Corners[0]).y);
            // A zero offset means the default (1,0,0). Any other offset is lowered by half the
            // text height. Example: height 4, offset (3,5,0) becomes (3,3,0).
            if (additionalOffset != Vec3.Zero)
                additionalOffset -= new Vec3(0, height / 2, 0); // so that the offset is at the middle point - height of the object currently
            else
                additionalOffset = new Vec3(1, 0, 0);
            double leftPlane = TransformToSecondaryCoordinates(this.PrimaryFrameCorners[0]).x;
            double rightPoint = TransformToSecondaryCoordinates(secondaryTextObject.BoundingBoxO.Corners[4]).x;
            double leftPoint = TransformToSecondaryCoordinates(secondaryTextObject.BoundingBoxO.Corners[0]).x;
            Vec3 textLocation = TransformToSecondaryCoordinates(secondaryTextObject.Location);
            Vec3 primaryOffset = Vec3.Zero;
            // If the text would reach past the frame's left plane, it is placed to the left of its
            // old spot by its own width plus the x offset. Example: right 10, left 4, x 3 moves it
            // 9 units left, and its y is shifted by the negated y offset. Otherwise the offset is
            // simply added.
            if (leftPlane < rightPoint + additionalOffset.x) // the current offset of object {view does not visually intersect with the frame
            {
                Vec3 offset = new Vec3(rightPoint - leftPoint + additionalOffset.x, -additionalOffset.y, 0);
                primaryOffset = TransformToMainCoordinates(textLocation - offset);
            }
            else // add current offset from current bounding box to object - this objects then lay in the same place in both views
                primaryOffset = TransformToMainCoordinates(textLocation + additionalOffset);
            // Both objects get the same global location, so the text stays in place when switching
            // between the views.
            textObject.Location = primaryOffset;
            secondaryTextObject.Location = primaryOffset;
        }

        /// <summary>
        /// Method that returns <see cref="ABox3"/> that contains current <see cref="PrimaryFrameCorners"/> in secondary global space. <c>(max - min)</c> coordinates are in fact <c>(right</c> (point in front of all other points) and <c>left - in back)</c> plane of the view.
        /// </summary>
        /// <returns><see cref="ABox3"/> defining minimum and maximum allowed points in the slider.</returns>
        public ABox3 GetMinMaxBoxInSecondaryCoordinates()
        {
            // With fewer than three frame corners, an empty default box is returned.
            if (PrimaryFrameCorners == null || PrimaryFrameCorners.Count < 3)
                return default;
            return new ABox3(TransformToSecondaryCoordinates(PrimaryFrameCorners[2]), TransformToSecondaryCoordinates(PrimaryFrameCorners[0]));
        }

        /// <summary>
        /// Method that updates width of the title text at all secondary windows so that is fits exactly their width - calls <see cref="SecondaryViewControl.UpdateDisplayTitleWidth"/> on <see cref="_secondaryViewControl"/> field of each object.
        /// </summary>
        public void UpdateDisplayTitleWidth()
        {
            _secondaryViewControl.UpdateDisplayTitleWidth();
        }

        /// <summary>
        /// Method that adds JawRidgeDefinitionproperty items to the <see cref="SecondaryViewControl"/>'s context menu.
        /// </summary>
        public void AddJawRidgeSplineCurveControllerMenuItems()
        {
            if (_secondaryViewControl != null)
            {
                // Each item is keyed by its setting type, which is the key
                // RemoveJawRidgeSplineCurveControllerMenuItems uses to remove it.
                _secondaryViewControl.AddMenuItem(ConfigBase.Translation["DentalProcessors.JawRidgeDefinitionProcessor.AutomaticCurveDetectionCheckBox.Label.Text"], ToggleAutomaticPanoramicCurveDetection_Click, this.AutomaticPanoramicCurveDetection, ImplantPlanningViewSettingType.AutomaticPanoramicCurveDetection);
                _secondaryViewControl.AddMenuItem(ConfigBase.Translation["DentalProcessors.JawRidgeDefinitionProcessor.ViewFlipped.Button.Text"], ToggleFlip_Click, this.IsFlipped, ImplantPlanningViewSettingType.Flip);
            }
        }

        /// <summary>
        /// Method that remove JawRidgeDefinitionproperty items from the <see cref="SecondaryViewControl"/>'s context menu.
        /// </summary>
        public void RemoveJawRidgeSplineCurveControllerMenuItems()
        {
            if (_secondaryViewControl != null)
            {
                _secondaryViewControl.RemoveMenuItem(ImplantPlanningViewSettingType.AutomaticPanoramicCurveDetection);
                _secondaryViewControl.RemoveMenuItem(ImplantPlanningViewSettingType.Flip);
            }
        }

        /// <summary>
        /// Method called from "outside" in case the <see cref="Jaw.MatrixToWorld"/> matrix has been changed and (maybe) needs to be updated for aligned views.
        /// </summary>
        public void UpdateAlignedViewDirections()
        {
            if (ImplantPlanningViewTypeCollection.DirectionAligned.Contains(ImplantPlanningViewType) == false || CutTextureObject == null)
                return;
            // The normal takes default axis index 2 and the up direction takes index 1.
            SecondaryNormal = ImplantPlanningHelper.GetDefaultAxisOfImplantPlanningViewType(this, 2); // we must be able to map 2d cut plane to cut plane
            // right direction is cross product: SecondaryDirectionUp  = SecondaryNormal[2d space]  SecondaryRight[2d space] = SecondaryDirectionRight[3d space] (but SecondaryRight[2d space] is +x)   - this condition should be also checked in the ImplantPlanningProcessor.Jaw_MatrixToWorldChanged method
            SecondaryDirectionUp = ImplantPlanningHelper.GetDefaultAxisOfImplantPlanningViewType(this, 1);          // up direction is normal to the cut plane
            UpdateCutTextureInScenePrimary();
            CutTextureObject.SetRenderEffectParameter("mode", (int)this.DicomVisualizationMode);
            // The intersection markers are disposed and then rebuilt from the new directions by
            // InitializeRectanglePatchForPanoramaIntersection.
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
        /// Method that adjust <see cref="CutTextureHeight"/> (and width of the serialized cut texture) to cover the current DicomObject and use additionalScaleFactor to create cut texture a bit bigger.
        /// </summary>
        /// <param name="additionalScaleFactor">Additional scaling factor used when resizing dicom texture. Default value is <c>1.05</c>.</param>
        public void AdjustCutTextureSizeToCoverDicomObject(double additionalScaleFactor = 1.05)
        {
            if (DicomObject == null || DicomObject.IsDisposedViewerObject || SecondaryCenter.isNaN_Or_Infinity || Jaw == null || Jaw.ImplantPlanningData == null)
                return;
            double lower = 0, upper = 0, vertical = double.NegativeInfinity, horizontal = double.NegativeInfinity; // initialize the variables
            if (ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom.Contains(ImplantPlanningViewType))
            {
                // Aligned and custom views are re-centred on the DICOM centre before measuring.
                // For Top with jaw-ridge editing, the centre is projected onto the controller's
                // cut plane.
                SecondaryCenter = Jaw.ImplantPlanningData.DicomCenter; // re-center the center of the rectangle
                if (ImplantPlanningViewType == ImplantPlanningViewType.Top)
                {
                    if (ImplantPlanningHelper.AllowJawRidgeModification == true && ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
                    { // project the center point of the cut texture on the cut plane - the projection is includeded when Top cut texture is created so the SecondaryCenter will point it it's center after that
                        CPlane cutPlane = ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.PrimaryCutPlane;
                        if (cutPlane.IsValid)
                        {
                            cutPlane = ImplantPlanningHelper.ImplantJawRidgeSplineCurveController.PrimaryCutPlane;
                            SecondaryCenter = cutPlane.projectPoint(DicomObject.BoundingBoxO.Center);
                        }
                    }
                }
            }
            // Rays are cast both ways along up and right from SecondaryCenter. The far hit
            // distance of each is the half-extent of the bounding box on that side, and the larger
            // side wins.
            Ray ray = new Ray(SecondaryCenter, SecondaryDirectionUp);
            Ray rayRight = new Ray(SecondaryCenter, SecondaryDirectionRight);
            if (DicomObject.BoundingBoxO.IntersectRay(ray, ref lower, ref upper))
                vertical = Math.Max(vertical, upper);
            ray.Direction *= -1;
            if (DicomObject.BoundingBoxO.IntersectRay(ray, ref lower, ref upper))
                vertical = Math.Max(vertical, upper);
            if (DicomObject.BoundingBoxO.IntersectRay(rayRight, ref lower, ref upper))
                horizontal = Math.Max(horizontal, upper);
            rayRight.Direction *= -1;
            if (DicomObject.BoundingBoxO.IntersectRay(rayRight, ref lower, ref upper))
                horizontal = Math.Max(horizontal, upper);
            // If no ray along one axis hits the box, that extent stays at negative infinity and
            // the height is left unchanged.
            if (!double.IsInfinity(vertical) && !double.IsInfinity(horizontal))
            {
                double maximumHalfOfTexture = Math.Max(vertical, horizontal);
                // When both the texture and the covered area are wider than tall, the larger
                // half-extent belongs to the width. Dividing by the smaller of the two ratios
                // turns it into a half-height. Example: vertical 40, horizontal 80, ratio 2,
                // CutTextureWidthToHeightRatio 1.5 gives 80 / 1.5 ≈ 53.3. With the default factor
                // the height is 2 · 53.3 · 1.05 ≈ 112.
                double ratio = horizontal / vertical;
                if (CutTextureWidthToHeightRatio > 1 && ratio > 1)
                    maximumHalfOfTexture /= Math.Min(CutTextureWidthToHeightRatio, ratio);
                double scaleFactor = additionalScaleFactor;
                // An invalid factor throws only under a debugger. Otherwise it silently falls back
                // to the default 1.05.
                if (scaleFactor <= 0 || double.IsNaN(scaleFactor) || double.IsInfinity(scaleFactor))
                {
                    if (Debugger.IsAttached)
                        throw new Exception("Dear developer: Why is the additional scale factor invalid?");
                    scaleFactor = 1.05; // default
                }
                CutTextureHeight = 2 * maximumHalfOfTexture * scaleFactor;
                if (ImplantPlanningViewType == ImplantPlanningViewType.Custom)
                    PositionCustomViewHelperObjects();
            }
        }

        /// <summary>
        /// Simple method that returns flag if the specified <see cref="Measurement"/> should be visible from this view.
        /// </summary>
        /// <param name="measurement">The <see cref="Measurement"/> that is tested if it should be visible from this view.</param>
        /// <returns>Flag that control the visibility of the measurement from this view.</returns>
        public bool IsMeasurementFromThisView(Measurement measurement)
        {
            if (measurement.IsValid == false)
                return false;
            // Measurements made in another view type are hidden.
            if (measurement.MeasurementViewInformation.ViewType != (int)ImplantPlanningViewType)
                return false;
            // Implant-dependent views show only measurements made on the same tooth number or pin
            // index. Other view information types always pass.
            if (this.IsImplantDependent == true)
            {
                if (measurement.MeasurementViewInformation is ImplantDependentMeasurementViewInformation dependentInfo)
                {
                    if (ImplantToothPart is DentalData.ImplantPlanning.PlanningImplant implant)
                        return implant.Tooth?.ToothNumber == dependentInfo.ToothNumber;
                    else
                        return false;
                }
                else if (measurement.MeasurementViewInformation is AnchorPinDependentMeasurementViewInformation pinDependentInfo)
                {
                    return ImplantToothPart is DentalData.ImplantPlanning.AnchorPin pin && pin.PinIndex == pinDependentInfo.PinIndex;
                }
            }
            return true;
        }

        /// <summary>
        /// Scaled size of the orientation dicom object.
        /// </summary>
        Vec3 OrientationPreviewDicomObjectSize
        {
            get
            {
                // This follows CutTextureHeight through the scaling factor, so it changes whenever
                // the cut texture is resized.
                return _orientationPreviewDicomObjectSizeUnscaled * OrientationPreviewDicomObjectScalingFactor;
            }
        }

        /// <summary>
        /// DicomScan object used for orientationPreview.
        /// </summary>
        DicomScan OrientationPreviewDicomObject
        {
            get
            {
                // The preview is built lazily, once, and only for non-panoramic views with jaw
                // settings and planning data. Until PrimaryDicomObject exists the getter returns
                // null and retries on the next access.
                if (_orientationPreviewDicomObject == null && !this.IsPanoramic && this.Jaw != null && this.Jaw.DicomDataSettings != null && this.Jaw.ImplantPlanningData != null)
                {
                    if (this.PrimaryDicomObject == null)
                        return null;
                    _orientationPreviewDicomObject = new DentalData.DicomScan(SceneSecondary);
                    // The preview wraps the primary voxel data in a new VoxelationObject and
                    // shares its render material, instead of building separate data.
                    _orientationPreviewDicomObject.SetObject3D(new VoxelationObject(SceneSecondary, PrimaryDicomObject));
                    _orientationPreviewDicomObject.RenderMaterial = PrimaryDicomObject.RenderMaterial;
                    _orientationPreviewDicomObject.IsAddedToViewer = true;
                    _orientationPreviewDicomObject.Visible = true;
                    _orientationPreviewDicomObject.MatrixToWorld = Matrix4.Scaling(OrientationPreviewDicomObjectScalingFactor);
                    _orientationPreviewDicomObject.VisualizationType = VoxelationObject.VisualizationMode.OUTLINING_3D;
                    _orientationPreviewDicomObject.IsMouseCollider = MouseColliderState.NoMouseCollider;
                    // Serialization is disabled for the preview, so it is never saved with the
                    // tooth parts.
                    _orientationPreviewDicomObject.SerializationDisabled = true; // DicomObject must not be serialized with tooth part - the space would grow to dozens of GBs
                    _orientationPreviewDicomObject.FastPreview = false;
                    _orientationPreviewDicomObject.DrawZTop = true;
                    // An outer iso opacity of zero leaves only the inner surface visible in the
                    // preview.
                    _orientationPreviewDicomObject.IsoOuterOpacity = 0f;
                    _orientationPreviewDicomObject.StippleAlpha = false;
                    // Jaw axes are used only when the jaw plane is valid; otherwise the world axes
                    // are used. The three extents below are measured along the same axes.
                    Vec3 x = this.Jaw.ImplantPlanningData.JawPlane.isValid() ? this.Jaw.ImplantPlanningData.JawAxisFront : Vec3.AxisX;
                    Vec3 y = this.Jaw.ImplantPlanningData.JawPlane.isValid() ? this.Jaw.ImplantPlanningData.JawAxisLeft : Vec3.AxisY;
                    Vec3 z = this.Jaw.ImplantPlanningData.JawPlane.isValid() ? this.Jaw.ImplantPlanningData.JawAxisTop : Vec3.AxisZ;
                    _orientationPreviewDicomObjectSizeUnscaled = new Vec3(ImplantPlanningHelper.GetExtentOfBoxAlongDirection(PrimaryDicomObject.BoundingBoxO, x), ImplantPlanningHelper.GetExtentOfBoxAlongDirection(PrimaryDicomObject.BoundingBoxO, y), ImplantPlanningHelper.GetExtentOfBoxAlongDirection(PrimaryDicomObject.BoundingBoxO, z));
                    this.Jaw.DicomDataSettings.DensityReferenceChanged += new DicomDataSettings.ReferenceChangedEventHandler(DicomDataSettings_DensityReferenceChanged);
                    // A density reference of its own fixes the preview threshold.
                    // UpdateVisualizationParametersFromPrimaryDicomObject then stops copying the
                    // primary threshold, because _orientationPreviewDicomObjectThreshold has a
                    // value.
                    this._orientationPreviewDicomObjectThreshold = PrimaryDicomObject.GetDensityReferenceValue(VoxelationObject.density_t.Inner);
                    if (_orientationPreviewDicomObjectThreshold.HasValue)
                        _orientationPreviewDicomObject.IsoInnerThreshold = _orientationPreviewDicomObjectThreshold.Value;
                }
                return _orientationPreviewDicomObject;
            }
            set
            {
                _orientationPreviewDicomObject = value;
            }
        }

        /// <summary>
        /// Orientation preview dicom object maximum extent
        /// </summary>
        double OrientationPreviewMaximumExtent
        {
            get
            {
                return Math.Max(OrientationPreviewDicomObjectSize.x, Math.Max(OrientationPreviewDicomObjectSize.y, OrientationPreviewDicomObjectSize.z));
            }
        }

        /// <summary>
        /// Scaling factor to be used when scaling the <see cref="OrientationPreviewDicomObject"/> object.
        /// </summary>
        double OrientationPreviewDicomObjectScalingFactor
        {
            get
            {
                // The scale makes the preview's z extent equal to CutTextureHeight ·
                // _orientationPreviewProportion. Example: height 100, proportion 0.2, unscaled z
                // 80 gives 0.25, so z becomes 20. The value 0.01 is used while the height or the
                // unscaled size is not usable.
                if (!double.IsNaN(this.CutTextureHeight) && this.CutTextureHeight > 0 && !this._orientationPreviewDicomObjectSizeUnscaled.isNaN_Or_Infinity)
                    return this.CutTextureHeight * _orientationPreviewProportion / this._orientationPreviewDicomObjectSizeUnscaled.z;
                return 0.01;
            }
        }

        #endregion

    }
}
