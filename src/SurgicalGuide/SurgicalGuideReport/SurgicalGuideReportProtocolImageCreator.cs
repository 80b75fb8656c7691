/*
 * Renders the images for a surgical guide report. These are an overview of a whole guide with
 * sleeve and pin labels, two-view images of one implant or sleeve with measurement arrows and
 * text, and plainer images for the drill protocol pages. Most image methods build one or more
 * offscreen helping scenes through GetHelpingScene, which copies only the listed tooth parts and
 * restyles them through SetViewerObjectPropertiesForReportOverviewImages. Each helping scene is
 * rendered inside a using block over the returner made by the factory from OffscreenScenesManager,
 * and its screen matrix is read in that block. That matrix later maps world points, such as arrow
 * ends, onto pixels. The implant and sleeve methods scale two renders to a common size, paste them
 * onto one white bitmap at 300 DPI, and then overlay arrows and labels shifted by the same margins
 * and ratios.
 */
namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
    using System;
    using System.Collections.Generic;
    using DentalData;
    using DentalBaseDotNet;
    using System.Drawing;
    using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility;
    using DentalConfig;
    using System.Diagnostics;
    using System.Drawing.Drawing2D;
    using System.Linq;

    /// <summary>
    /// Holds one jaw, a parent scene and the report image size, and produces System.Drawing images
    /// on demand; apart from the sizes and color derived in the constructor it keeps no state
    /// between calls, though some methods change colors and settings on the objects they render.
    /// </summary>
    public class SurgicalGuideReportProtocolImageCreator
    {
        /// <summary>
        /// Resolution used for every offscreen render and stamped onto the combined bitmaps with
        /// SetResolution.
        /// </summary>
        private const double DPI = 300d;
        private const double _measurementTextOffsetScalingForImplants = 0.75;
        private const double _measurementTextOffsetScalingForSleeves = 1.5;
        /// <summary>
        /// Factor applied to the report width and height in the constructor, so offscreen renders
        /// are laid out at four times the report size in millimetres before being scaled into the
        /// final bitmaps; a 60 mm high report image gives a 240 mm offscreen height.
        /// </summary>
        private const int _offScreenImageDownScaleFactor = 4;

        /// <summary>
        /// Report image size in millimetres as given to the constructor; the height is also the
        /// reference in the line-thickness ratio heightImage.
        /// </summary>
        private int _imageWidthForReportInMM;
        private int _imageHeightForReportInMM;
        /// <summary>
        /// Offscreen sizes in millimetres, each the report size times
        /// _offScreenImageDownScaleFactor; the height is what every GenerateOffscreenImage call
        /// receives as imageHeightInMm.
        /// </summary>
        private int _offscreenImageWidthInMM;
        private int _offscreenImageHeightInMM;
        /// <summary>
        /// Pixel sizes of the offscreen area at DPI, computed once through
        /// ReportImageGeneratorHelper.sizeInPixel; the implant and sleeve report images are created
        /// at exactly this size.
        /// </summary>
        private int _offscreenImageWidthInPixel;
        private int _offscreenImageHeightInPixel;

        /// <summary>
        /// Font size for the measurement labels; the merged guide labels use a fixed 36 instead.
        /// </summary>
        private const int _fontSizeForTextLabels = 18;
        /// <summary>
        /// Arrow cap size and base line thickness; the thickness is multiplied by heightImage at
        /// each call so lines grow with the bitmap's size relative to the report size.
        /// </summary>
        private const int _measurementArrowCapSize = 3;
        private const int _measurementArrowLineThickness = 4;
        /// <summary>
        /// Upper bound on the number of pixel rows, passed to DrawToImage for the merged guide
        /// overview.
        /// </summary>
        private const int MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION = 16384;

        /// <summary>
        /// Jaw whose ridge spline and fallback jaw axis place the view for the guide overview.
        /// </summary>
        public Jaw _jaw;
        private System.Windows.Media.FontFamily _fontFamilyForImageTextLabels;
        /// <summary>
        /// Font name kept as a string and handed to every text label call.
        /// </summary>
        private string _fontNameForImageTextLabels = string.Empty;
        /// <summary>
        /// Line color for arrows, resolved once in the constructor and converted to a
        /// System.Drawing color before each use.
        /// </summary>
        private System.Windows.Media.Color _defaultLineColorMedia;

        /// <summary>
        /// Scene that must be non-null for GetHelpingScene to build a helping scene; with null,
        /// that method returns null.
        /// </summary>
        public Scene ParentScene { get; private set; }
        private readonly DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.OffscreenScenesManager _offscreenScenesManager;
        /// <summary>
        /// Factory from the scenes manager; each helping scene is wrapped in a using block over
        /// what this factory returns for it.
        /// </summary>
        private readonly System.Func<Scene, DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.OffscreenSceneReturner> _offscreenSceneReturnerFactory;

        /// <summary>
        /// Read-only access to the returner factory stored at construction.
        /// </summary>
        private System.Func<Scene, DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.OffscreenSceneReturner> OffscreenSceneReturnerFactory
        {
            get
            {
                return _offscreenSceneReturnerFactory;
            }
        }

        /// <summary>
        /// Stores the inputs and precomputes the offscreen sizes: a 50 x 30 mm report image gives a
        /// 200 x 120 mm offscreen area, converted to pixels at 300 DPI. The returner factory is
        /// fetched from the manager once here, so the manager must be able to supply it at
        /// construction time.
        /// </summary>
        public SurgicalGuideReportProtocolImageCreator(Jaw jaw, Scene scene, int imageWidthForReportInMM, int imageHeightForReportInMM, System.Windows.Media.FontFamily fontFamilyForImageTextLabels, DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.OffscreenScenesManager offscreenScenesManager)
        {
            _jaw = jaw;
            _offscreenScenesManager = offscreenScenesManager;
            _offscreenSceneReturnerFactory = offscreenScenesManager.GetReturnerFactory();

            ParentScene = scene;

            _imageWidthForReportInMM = imageWidthForReportInMM;
            _imageHeightForReportInMM = imageHeightForReportInMM;

            _fontFamilyForImageTextLabels = fontFamilyForImageTextLabels;
            _fontNameForImageTextLabels = _fontFamilyForImageTextLabels.ToString();

            _offscreenImageWidthInMM = _imageWidthForReportInMM * _offScreenImageDownScaleFactor;
            _offscreenImageHeightInMM = _imageHeightForReportInMM * _offScreenImageDownScaleFactor;

            _offscreenImageWidthInPixel = DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.sizeInPixel(_offscreenImageWidthInMM,
                                                                                                                                             DPI);

            _offscreenImageHeightInPixel = DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.sizeInPixel(_offscreenImageHeightInMM,
                                                                                                                                              DPI);

            // Without a main window the null-conditional call yields null, the type test fails and
            // the color falls back to black; the resource is looked up a second time only when the
            // first lookup found a Color.
            System.Windows.Media.Color defaultLineColorMedia = System.Windows.Application.Current.MainWindow?.TryFindResource("LineColorForPrinting") is System.Windows.Media.Color
                                                                                                                                                  ? (System.Windows.Media.Color)System.Windows.Application.Current.MainWindow.TryFindResource("LineColorForPrinting")
                                                                                                                                                  : System.Windows.Media.Colors.Black;

            _defaultLineColorMedia = defaultLineColorMedia;
        }

        /// <summary>
        /// Renders one overview of a guide with its sleeves and fixation sleeves, labels sleeves
        /// with their tooth number and fixation sleeves with their pin text, and crops the white
        /// border. The guide is appended to the caller's sleevesInLayer list itself, so that list
        /// still holds the guide after the call. forceSingleDirection selects the 0.7 spline
        /// position wherever the guide lies.
        /// </summary>
        public System.Drawing.Image GetOverviewImageForSurgicalGuide(DentalData.ToothPart guide,
                                                                     System.Collections.Generic.List<DentalData.ToothPart> sleevesInLayer,
                                                                     bool forceSingleDirection = false)
        {
            Vec3 offsetH;
            Vec3 offsetV;
            Vec3 startH;
            Vec3 startV;
            Vec3 endV;

            var jawType = guide.JawType;
            // The ridge spline comes from the jaw's implant planning data, so the jaw given to the
            // constructor must carry it.
            var jawRidgeSpline = _jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve;
            // The points on the guide nearest to the first and last spline control points mark the
            // guide's two ends along the jaw ridge.
            var jawLocationMesial = guide.findNearestPoint(jawRidgeSpline.GetControlPointPosition(0)).LocationGlobal;
            var jawLocationDistal = guide.findNearestPoint(jawRidgeSpline.GetControlPointPosition(jawRidgeSpline.ControlPointCount - 1)).LocationGlobal;
            int segmentMesial = -1, segmentDistal = -1, guideToSpline = -1, splineToGuideDistal = -1;
            // The nearest render segment and point index come back through the ref arguments and
            // are turned into spline parameters between 0 and 1 below.
            jawRidgeSpline.GetNearestRenderPoint(jawLocationMesial, ref segmentMesial, ref guideToSpline);
            jawRidgeSpline.GetNearestRenderPoint(jawLocationDistal, ref segmentDistal, ref splineToGuideDistal);
            double cpStart = jawRidgeSpline.GetPointParameterBetween0And1(segmentMesial, guideToSpline);
            double cpEnd = jawRidgeSpline.GetPointParameterBetween0And1(segmentDistal, splineToGuideDistal);
            // For example cpStart 0.2 and cpEnd 0.6 give a length of 0.4 and a center of 0.4; that
            // is below 0.5, so cp is 0.3 and the render point is taken at 0.2 + 0.4 * 0.3 = 0.32.
            // A center of 0.5 or more, or forceSingleDirection, gives 0.7 instead.
            double lengthSplineInCp = cpEnd - cpStart;
            double cpCenter = cpStart + lengthSplineInCp * 0.5;
            double cp = ((forceSingleDirection || cpCenter >= 0.5) ? 0.7 : 0.3);

            // startH is the spline point at that parameter; below it only enters the view
            // directions through its cross product with the jaw axis.
            jawRidgeSpline.RenderPointByParameterBetween0And1(cpStart + lengthSplineInCp * cp, true, out startH);

            // The guide's own occlusal axis is preferred; the jaw-level axis is used only when the
            // guide's axis is NaN or infinite.
            var jawAxisTop = guide.AxisOcclusal;
            if (jawAxisTop.isNaN_Or_Infinity)
            {
                // The fallback axis is negated here for the lower jaw and negated again in the
                // next block, so a lower guide without its own axis ends with the jaw axis
                // unchanged.
                jawAxisTop = _jaw.ImplantPlanningData.JawAxisTop;
                if (jawType == DentalData.JawType.Lower)
                {
                    jawAxisTop = -jawAxisTop;
                }
            }

            // For the lower jaw the axis is flipped and startH is rotated a quarter turn about it,
            // -90 degrees when cp is 0.7 and +90 when it is 0.3, so the view direction depends on
            // which end of the spline the guide sits at.
            if (jawType == DentalData.JawType.Lower)
            {
                int flipDirection = cp == 0.7 ? -90 : 90;
                jawAxisTop = -jawAxisTop;
                startH = DentalBaseDotNet.Matrix4.Rotation(jawAxisTop, flipDirection * Math.PI / 180) * startH;
            }

            // Since jawType was taken from the guide, the guide passes the jaw tests below
            // whenever its branch checks the part's own jaw type.
            sleevesInLayer.Add(guide);
            var sleeves = sleevesInLayer;

            // The oriented box grows over every listed part, including parts later left out of the
            // render, and its diagonal sets the size of the view window.
            OBox3 bboX = OBox3.EmptyBox;
            var toothpartPanel = new List<DentalData.ToothPart>();
            foreach (var tp in sleeves)
            {
                bboX.ExtendBy(tp.BoundingBoxO);
                // A fixation sleeve is kept only when an anchor pin owns it and that pin's jaw
                // equals the guide's jaw; the part's own jaw type is not consulted in this branch.
                if (tp.PartType == DentalData.ToothPartType.FixationSleeve)
                {
                    var anchorPin = ImplantPlanningHelper.AnchorPins.Find(ap => ap.GetAssociatedPartOfType(tp.PartType) == tp);
                    if (anchorPin != null && anchorPin.JawType == jawType)
                    {
                        toothpartPanel.Add(tp);
                    }

                    // A pin assigned to both jaws or to an unknown jaw is reported without
                    // stopping the render, and its sleeve is kept only if the guide's jaw type is
                    // that same value.
                    if (anchorPin != null && (anchorPin.JawType == DentalData.JawType.Both || anchorPin.JawType == DentalData.JawType.Unknown))
                    {
                        ErrorReporting.HandleException(new Exception("Anchor is not assigned to one particular jaw but to: " + anchorPin.JawType.ToString()), false);
                    }
                }
                else if (tp.PartType == DentalData.ToothPartType.Sleeve && tp.JawType == jawType)
                {
                    toothpartPanel.Add(tp);
                }
                else if (tp.JawType == jawType)
                {
                    toothpartPanel.Add(tp);
                }
            }

            // All kept parts are rendered, but only sleeves and fixation sleeves receive text
            // labels.
            var renderObjPanel = toothpartPanel.ConvertAll<DentalBaseDotNet.ViewerObject>(tp => tp);
            var textToothParts = toothpartPanel.FindAll(tp => tp.PartType == DentalData.ToothPartType.Sleeve || tp.PartType == DentalData.ToothPartType.FixationSleeve);

            // Builds the view window. endV starts perpendicular to startH and the jaw axis, and
            // offsetH is the direction halfway between it and the jaw axis. endV is then made
            // perpendicular to offsetH and scaled to minus the box diagonal. startV, perpendicular
            // to both and also a diagonal long, completes a square window facing along offsetH.
            double boxDiagonal = bboX.Diagonal.Length;
            endV = startH.Cross(jawAxisTop).GetNormalized();
            offsetH = (jawAxisTop + endV).GetNormalized();
            endV = ((endV - (offsetH * offsetH.Dot(endV)))).GetNormalized() * (-boxDiagonal);
            startV = (endV.Cross(offsetH)).GetNormalized() * boxDiagonal;

            if (jawType == DentalData.JawType.Lower)
            {
                // For the lower jaw the up side is turned a quarter turn about the right side,
                // which tilts the window plane.
                endV = DentalBaseDotNet.Matrix4.Rotation(startV, Math.PI * 0.5) * endV;
            }

            // Bottom-left corner that puts the box center in the middle of the window: center
            // minus half of each side vector. With a diagonal of 40 the window is 40 by 40 and the
            // corner lies 20 back along each side from the center.
            offsetV = bboX.Center - (startV * 0.5 + endV * 0.5);

            // Only the kept parts are copied into the helping scene, with report styling from the
            // callback and a white background.
            var helpingSceneForSurgicalGuide = GetHelpingScene(ParentScene,
                                                               renderObjPanel,
                                                               SetViewerObjectPropertiesForReportOverviewImages,
                                                               System.Drawing.Color.White);

            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneForSurgicalGuide))
            {
                // The same DPI value is passed as the width in millimetres and as the resolution;
                // the vectors go in as bottom-left corner, right side and up side in that order.
                var resultingImage = GenerateReportOverviewImageForMergedGuide(helpingSceneForSurgicalGuide,
                                                                               textToothParts,
                                                                               DPI,
                                                                               DPI,
                                                                               offsetV,
                                                                               startV,
                                                                               endV);

                // The border crop receives half the height and half the width of the rendered
                // image, and its result is what gets returned.
                resultingImage = ImageHelper.CropColorBorderInImage(resultingImage,
                                                                    resultingImage.Height / 2,
                                                                    resultingImage.Width / 2);

                return resultingImage;
            }
        }

        /// <summary>
        /// Renders the merged guide scene and stamps labels on it. It returns null before touching
        /// any render setting when a size input is not positive or the scene is not initialized. It
        /// throws FailedOffscreenRenderedImageException when drawing yields no image.
        /// </summary>
        private System.Drawing.Image GenerateReportOverviewImageForMergedGuide(Scene scene,
                                                                               List<DentalData.ToothPart> toothpartsWithLabel,
                                                                               double imageWidthInMm,
                                                                               double dpi,
                                                                               DentalBaseDotNet.Vec3 bottomLeft,
                                                                               DentalBaseDotNet.Vec3 right,
                                                                               DentalBaseDotNet.Vec3 up)
        {
            if (dpi <= 0 || imageWidthInMm <= 0)
                return null;

            int width = ReportImageGeneratorHelper.sizeInPixel(imageWidthInMm, dpi);
            if (!scene.IsInitialized)
                return null;

            // The plane normal is up × right; the same three axes and the corner form the
            // transformation handed to every mesh part.
            Vec3 normal = up.Cross(right).GetNormalized();
            var projectionPlane = new CPlane(-normal, bottomLeft);

            // TruSmile is switched on for this render only when it is supported but off, and
            // switched back after the labels; when it was already on, nothing is changed or
            // restored.
            bool smileEnabledPrev = RenderEffectProvider.TruSmileEnabled;
            if (smileEnabledPrev == false && RenderEffectProvider.TruSmileSupported == true)
            {
                RenderEffectProvider.SetDrawModes(RenderEffectDrawMode.Default, RenderEffectProvider.SmileDesignDrawMode);
            }
            var matrix = DentalBaseDotNet.Matrix4.TransformationFromCoordinateSystem(right, up, normal, bottomLeft);
            foreach (var viewObj in scene.ViewerObjects)
            {
                if (viewObj is DentalData.ToothPart && viewObj.IsMeshObject == true)
                {
                    // Each mesh tooth part gets the window transformation as its
                    // 'intersector_matrix' render effect parameter.
                    viewObj.SetRenderEffectParameter("intersector_matrix", matrix);

                    var tp = (DentalData.ToothPart)viewObj;
                    // Sleeves are left out of the TruSmile effect; every other mesh part gets it
                    // when the effect is supported.
                    if (RenderEffectProvider.TruSmileSupported && tp.PartType != DentalData.ToothPartType.Sleeve)
                    {
                        RenderEffectProvider.ApplyTruSmile(tp, true, true);
                    }

                    // This runs after GetHelpingScene's callback has set every part's opacity to
                    // 1.0, so parts of the listed transparent types end at 0.5 for this image.
                    if (DentalData.ToothPartTypeCollection.SurgicalGuideReportOverviewTransparentImageParts.Contains(tp.PartType))
                        tp.Opacity = 0.5;
                }
            }

            // Renders at the computed pixel width, with false for the restore flag and the row cap
            // from MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION.
            var imageForReport = scene.DrawToImage(bottomLeft, right, up, width, false, MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION);

            // Label fill and outline colors come from the color configuration and are converted to
            // WPF brushes, which AddLabelAtImageLocation takes.
            var fontColor = DentalData.Config.ColorParams.GetColor("SurgicalGuideReportGuideOverviewImageTextObjectsTextColor");
            var outlineColorAttention = DentalData.Config.ColorParams.GetColor("SurgicalGuideReportGuideOverviewImageTextObjectsTextOutlineColor");
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(fontColor.A, fontColor.R, fontColor.G, fontColor.B));
            var outlineBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(outlineColorAttention.A, outlineColorAttention.R, outlineColorAttention.G, outlineColorAttention.B));
            foreach (var tp in toothpartsWithLabel)
            {
                // Starts at 1, so a fixation sleeve label sits one unit to the right of the part
                // center.
                double sleeveInnerRadius = 1;
                string labelText = string.Empty;

                if (tp.PartType == DentalData.ToothPartType.Sleeve)
                {
                    var sleeve = tp.Tooth.SurgicalGuideConfiguration.Sleeve;
                    // With the diameter marked as specified, the radius is half of it, so 4.0
                    // gives 2.0; otherwise the stored value is used as is, or 5.0 when it is null.
                    sleeveInnerRadius = sleeve.OfficialDiameterBodySpecified ? sleeve.OfficialDiameterBody.Value * 0.5 : (double)(sleeve.OfficialDiameterBody ?? 5.0f);
                    labelText = tp.Tooth.ToothNumberForDisplay;
                }
                else if (tp.PartType == DentalData.ToothPartType.FixationSleeve)
                {
                    // The pin whose associated fixation sleeve is this part supplies the label;
                    // without such a pin the label stays empty and the missing pin is reported
                    // without throwing.
                    var anchorPin = ImplantPlanningHelper.AnchorPins.Find(ap => ap.GetAssociatedPartOfType(DentalData.ToothPartType.FixationSleeve) == tp);

                    if (anchorPin != null)
                    {
                        labelText = anchorPin.PinIndexWithArrow;
                    }
                    else
                    {
                        ErrorReporting.HandleException(new Exception("No AnchorPin found for an FixationSleeve."), false);
                    }
                }
                else if (Debugger.IsAttached)
                {
                    // Reached only with a debugger attached, for a part type other than the two
                    // sleeve types; without a debugger such a part keeps the empty label and the
                    // radius of 1.
                    throw new Exception("Dear developer: An unexpected tooth part appeared, please check if this has to be handled separately");
                }

                var viewAxisRight = scene.ViewAxisRight;
                // The label anchor is the part center moved by the inner radius along the scene's
                // right axis; the screen matrix turns it into pixel coordinates of the drawn
                // image.
                var posForMillimetreLabel = tp.GetCenter() + viewAxisRight * sleeveInnerRadius;
                var pos = scene.ScreenMatrix * posForMillimetreLabel;

                // Each call returns a new image that replaces the previous one; labels use font
                // size 36, left alignment and an outline of width 7 in the outline brush.
                imageForReport = ReportImageGeneratorHelper.AddLabelAtImageLocation(imageForReport,
                                                                                    labelText,
                                                                                    pos.x,
                                                                                    pos.y,
                                                                                    36,
                                                                                    _fontNameForImageTextLabels,
                                                                                    ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
                                                                                    ReportImageGeneratorHelper.TextLabelAlignment.Left,
                                                                                    brush,
                                                                                    true,
                                                                                    outlineBrush,
                                                                                    7);
            }

            // Restores the draw mode only when this method turned TruSmile on.
            if (smileEnabledPrev == false && RenderEffectProvider.TruSmileSupported == true)
            {
                RenderEffectProvider.SetDrawModes(RenderEffectDrawMode.Off, RenderEffectProvider.SmileDesignDrawMode);
            }

            if (imageForReport == null)
            {
                throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered overview image is null");
            }

            return imageForReport;
        }

        /// <summary>
        /// Builds a two-part implant image. On the left is a side view across the mesial and
        /// occlusal axes; on the right is a view across the mesial axis and its perpendicular,
        /// vertically aligned with the side view. Arrows mark length, platform diameter and body
        /// diameter, a dashed line marks the bone height offset, and three labels follow. Invalid
        /// input throws while debugging and returns null otherwise.
        /// </summary>
        public System.Drawing.Image GetOverviewImageForImplant(DentalData.ToothPart implantPart)
        {
            if (implantPart == null || implantPart.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig == null)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Dear developer: Why are mandatory implant input information invalid?");
                }

                return null;
            }

            // The matrix stored at file load, or identity when absent, combined with the current
            // world matrix; it carries the configured bone height offset into world space.
            var implantMatrix = implantPart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Identity;
            var implantMatrixCombined = implantMatrix * implantPart.MatrixToWorld;

            var implantConfig = implantPart.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig;

            var implantAxisOcclusal = implantPart.AxisOcclusal.GetNormalized();
            var implantAxisMesial = implantPart.AxisMesial.GetNormalized();

            // The larger of the doubled first two box axes, measured across the occlusal axis,
            // sets the implant width used by both views; GetBoundingBoxO_XY is evaluated again at
            // each use.
            var boundinBoxOX = implantPart.GetBoundingBoxO_XY(implantAxisOcclusal).GetAxis(0).Length * 2.0;
            var boundinBoxOY = implantPart.GetBoundingBoxO_XY(implantAxisOcclusal).GetAxis(1).Length * 2.0;
            var heightInApicalDirection = Math.Max(boundinBoxOX, boundinBoxOY);

            var endImplantMesial = implantAxisMesial * heightInApicalDirection;
            var implantHeight = implantPart.EstimateHeight(implantAxisOcclusal);
            var downOverhang = 0.0;
            // downOverhang extends the side view when the bone height offset exceeds the reference
            // height offset. For example 1.5 and 0.5 give 1.0, so a 10 mm implant gets a window
            // 1.05 * 10 + 1.0 = 11.5 long along the occlusal axis; an equal or smaller bone offset
            // gives 0.
            if ((implantConfig.SelectedBoneHeightOffset ?? 0) > implantConfig.SelectedReferenceHeightOffset)
                downOverhang = Math.Abs((implantConfig.SelectedBoneHeightOffset ?? 0) - implantConfig.SelectedReferenceHeightOffset);

            var endImplantAxisOcclusal = implantAxisOcclusal * ((1.0 + 0.05) * implantHeight + downOverhang);

            // Bottom-left corner of the side view: the box center moved back half the width along
            // the mesial axis and half the implant height along the occlusal axis.
            var implantCenterStart = implantPart.GetBoundingBoxO_XY(implantAxisOcclusal).Center - (endImplantMesial.GetNormalized() * heightInApicalDirection * 0.5 + implantAxisOcclusal * (implantHeight * 0.5));

            // The length arrow runs parallel to the occlusal axis at 0.6 of the width from the
            // implant center along the mesial axis, beyond the 0.5 half-width used for the corner,
            // and spans the full implant height.
            var arrowOffsetInMesialDirection = heightInApicalDirection * 0.6;
            var lengthArrowStart = implantPart.GetCenter() + (endImplantMesial.GetNormalized() * arrowOffsetInMesialDirection + implantAxisOcclusal * (implantHeight * 0.5));
            var lengthArrowEnd = implantPart.GetCenter() + (endImplantMesial.GetNormalized() * arrowOffsetInMesialDirection - implantAxisOcclusal * (implantHeight * 0.5));
            var lengthArrowCenter = implantPart.GetCenter() + endImplantMesial.GetNormalized() * arrowOffsetInMesialDirection;

            // The second view spans the mesial axis and the occlusal × mesial direction, 5% longer
            // than the width, with its corner centering the box on both sides.
            var implantAxisMesialCross = (implantPart.AxisOcclusal.Cross(implantPart.AxisMesial)).GetNormalized() * heightInApicalDirection * 1.05;
            var implantCenterHorizontalAlignment = implantPart.GetBoundingBoxO_XY(implantAxisOcclusal).Center - (endImplantMesial * 0.5 + implantAxisMesialCross * 0.5);

            var boxCenter = implantPart.GetCenter();
            var toLeftCenter = endImplantMesial.GetNormalized() * arrowOffsetInMesialDirection;
            var implantCenterCross = implantAxisMesialCross.GetNormalized();
            // The platform arrow runs along that cross direction at the length arrow's mesial
            // offset and covers the platform diameter, or 0 when the diameter is unknown.
            var platformArrowStart = boxCenter + (toLeftCenter + implantCenterCross * (implantConfig.SelectedImplantPlatformDiameterOfficialForDisplay ?? 0) * 0.5);
            var platformArrowEnd = boxCenter + (toLeftCenter - implantCenterCross * (implantConfig.SelectedImplantPlatformDiameterOfficialForDisplay ?? 0) * 0.5);

            // Point in the second view whose projected height is matched to the length arrow
            // center when the views are aligned; the platform label also takes its x from it.
            var endImplantVertical = implantPart.GetBoundingBoxO_XY(implantAxisOcclusal).Center + endImplantMesial.GetNormalized() * arrowOffsetInMesialDirection;
            // The body arrow sits 0.53 of the implant height above the center along the occlusal
            // axis and spans the body diameter along the mesial axis; its label shares that height
            // at the length arrow's offset.
            var implantAxisOcclusalOffsetOnRidge = implantAxisOcclusal * (implantHeight * 0.53);

            var bodyArrowStart = implantPart.GetCenter() - implantPart.AxisMesial * ((implantConfig.SelectedImplantBodyDiameterOfficialForDisplay ?? 0) * 0.5) + implantAxisOcclusalOffsetOnRidge;
            var bodyArrowEnd = implantPart.GetCenter() + implantPart.AxisMesial * ((implantConfig.SelectedImplantBodyDiameterOfficialForDisplay ?? 0) * 0.5) + implantAxisOcclusalOffsetOnRidge;
            var bodyLabelAnchor = lengthArrowCenter + implantAxisOcclusalOffsetOnRidge;

            // The dashed line marks the bone height offset: the configured occlusal axis times the
            // offset, taken through the combined matrix, then extended 0.55 of the width to both
            // sides along the mesial axis.
            var implantCenterVerticalOffset = implantConfig.SelectedAxisOcclusal * (implantConfig.SelectedBoneHeightOffset ?? 0);
            var implantCenterVerticalOffsetCombined = implantMatrixCombined * implantCenterVerticalOffset;
            var heightArrowStart = implantCenterVerticalOffsetCombined - implantPart.AxisMesial * heightInApicalDirection * 0.55;
            var heightArrowEnd = implantCenterVerticalOffsetCombined + implantPart.AxisMesial * heightInApicalDirection * 0.55;

            // The listed objects are the ones copied into the helping scene and drawn, here only
            // the implant.
            List<ViewerObject> toHideObjectsOverview = new List<ViewerObject>();
            toHideObjectsOverview.Add(implantPart);

            System.Drawing.Image imageOverview;
            var helpingSceneOverview = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
            Matrix4 matrixOverview = Matrix4.Identity;
            // The screen matrix is read inside the using block, before the returner is disposed,
            // because arrows and labels are projected with it after rendering.
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverview))
            {
                imageOverview = this.GenerateOffscreenImage(helpingSceneOverview,
                                                            _offscreenImageHeightInMM,
                                                            DPI,
                                                            implantCenterStart,
                                                            endImplantMesial,
                                                            endImplantAxisOcclusal,
                                                            restoreProjectionSettingsAndMatrices: false);
                matrixOverview = helpingSceneOverview.ScreenMatrix;
            }


            Matrix4 matrixOverhang = Matrix4.Identity;
            double ratioOverhangScreenShotScaling = 1;

            System.Drawing.Image imageOverhang;
            var helpingSceneOverhang = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverhang))
            {
                imageOverhang = this.GenerateOffscreenImage(helpingSceneOverhang,
                                                            _offscreenImageHeightInMM,
                                                            DPI,
                                                            implantCenterHorizontalAlignment,
                                                            endImplantMesial,
                                                            implantAxisMesialCross,
                                                            restoreProjectionSettingsAndMatrices: false);
                // Scales the second render to the side view's width while keeping its aspect.
                // Widths 1200 and 800 give 1.5, so an 800 x 800 render becomes 1200 x 1200. The
                // ratio is kept to map that render's screen coordinates onto the resized image.
                ratioOverhangScreenShotScaling = (double)imageOverview.Width / (double)imageOverhang.Width;
                imageOverhang = ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                                                                    (int)(imageOverhang.Width * ratioOverhangScreenShotScaling),
                                                                                    (int)(imageOverhang.Height * ratioOverhangScreenShotScaling));
                matrixOverhang = helpingSceneOverhang.ScreenMatrix;
            }

            // marginLeft offsets everything drawn from the side view; the width budget below
            // reserves 50 times it, 1000 pixels, plus the 800-pixel gap between the views.
            int marginLeft = 20;
            int overviewOverhangPadding = 800;

            System.Drawing.Image combinedImageForReport = new Bitmap(_offscreenImageWidthInPixel, _offscreenImageHeightInPixel);
            // The side view is first scaled to the combined bitmap's height. If the scaled widths
            // plus the reserved space would exceed the bitmap width, both ratios shrink by the
            // same factor; a combined width of 6000 against a 4000-pixel bitmap multiplies them by
            // 2/3.
            double offscreenToOnSizeRatio = (double)combinedImageForReport.Height / (double)imageOverview.Height;
            int combinedWidth = (int)(imageOverview.Width * offscreenToOnSizeRatio) + (int)(imageOverhang.Width * offscreenToOnSizeRatio) + (int)(50.0 * marginLeft) + overviewOverhangPadding;
            if (combinedWidth > combinedImageForReport.Width)
            {
                offscreenToOnSizeRatio *= (double)combinedImageForReport.Width / (double)combinedWidth;
                ratioOverhangScreenShotScaling *= (double)combinedImageForReport.Width / (double)combinedWidth;
            }

            imageOverview = ReportImageGeneratorHelper.ResizeImage(imageOverview,
                                                (int)(imageOverview.Width * offscreenToOnSizeRatio),
                                                (int)(combinedImageForReport.Height * offscreenToOnSizeRatio));

            imageOverhang = ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                                    (int)(imageOverhang.Width * offscreenToOnSizeRatio),
                                                    (int)(imageOverhang.Height * offscreenToOnSizeRatio));

            // The second view starts after the resized side view and the gap. Its vertical shift
            // is the projected length arrow center in the side view minus the projected alignment
            // point in the second view, which puts both points at the same height; only the y part
            // is used.
            int overhangLeft = imageOverview.Width + overviewOverhangPadding;
            var overhangOffset = matrixOverview * lengthArrowCenter * offscreenToOnSizeRatio - matrixOverhang * endImplantVertical * ratioOverhangScreenShotScaling;
            // Saved before the drawing block disposes the image, since later offsets still need
            // this width.
            int overviewWidth = imageOverview.Width;

            // Both source images are drawn onto the white-filled bitmap and disposed when the
            // block ends.
            using (var g = Graphics.FromImage(combinedImageForReport))
            using (imageOverview)
            using (imageOverhang)
            {
                g.FillRectangle(Brushes.White, 0, 0, combinedImageForReport.Width, combinedImageForReport.Height);
                g.DrawImage(imageOverview, marginLeft, 0);
                g.DrawImage(imageOverhang, overhangLeft, (int)overhangOffset.y);
            }
            ((Bitmap)combinedImageForReport).SetResolution((float)DPI, (float)DPI);

            // Ratio of the combined bitmap's pixel height to the report height in pixels at the
            // same DPI; multiplying the base line thickness by it keeps lines proportional once
            // the bitmap is shown at report size.
            double heightImage = (double)combinedImageForReport.Height / (double)DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.sizeInPixel(_imageHeightForReportInMM, DPI);

            Color measurementArrowsColor = Color.FromArgb(_defaultLineColorMedia.A, _defaultLineColorMedia.R, _defaultLineColorMedia.G, _defaultLineColorMedia.B);
            // Side-view points are projected with that view's screen matrix and ratio, then
            // shifted right by marginLeft, where that image was drawn.
            var startPoint = matrixOverview * lengthArrowStart * offscreenToOnSizeRatio;
            var endPoint = matrixOverview * lengthArrowEnd * offscreenToOnSizeRatio;
            combinedImageForReport = DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.AddArrowAtImageLocations(combinedImageForReport,
                                                                                                                                                      startPoint.x + marginLeft,
                                                                                                                                                      startPoint.y,
                                                                                                                                                      endPoint.x + marginLeft,
                                                                                                                                                      endPoint.y,
                                                                                                                                                      measurementArrowsColor,
                                                                                                                                                      _measurementArrowCapSize,
                                                                                                                                                      _measurementArrowLineThickness * heightImage);

            // Second-view points use that view's matrix and ratio, then move right by the side
            // view's width plus the gap and down by the alignment shift.
            startPoint = matrixOverhang * platformArrowStart * ratioOverhangScreenShotScaling;
            endPoint = matrixOverhang * platformArrowEnd * ratioOverhangScreenShotScaling;
            combinedImageForReport = DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.AddArrowAtImageLocations(combinedImageForReport,
                                                                                                                                startPoint.x + overviewWidth + overviewOverhangPadding,
                                                                                                                                startPoint.y + overhangOffset.y,
                                                                                                                                endPoint.x + overviewWidth + overviewOverhangPadding,
                                                                                                                                endPoint.y + overhangOffset.y,
                                                                                                                                measurementArrowsColor,
                                                                                                                                _measurementArrowCapSize,
                                                                                                                                _measurementArrowLineThickness * heightImage);

            startPoint = matrixOverview * bodyArrowStart * offscreenToOnSizeRatio;
            endPoint = matrixOverview * bodyArrowEnd * offscreenToOnSizeRatio;
            combinedImageForReport = DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.AddArrowAtImageLocations(combinedImageForReport,
                                                                                                                                                      startPoint.x + marginLeft,
                                                                                                                                                      startPoint.y,
                                                                                                                                                      endPoint.x + marginLeft,
                                                                                                                                                      endPoint.y,
                                                                                                                                                      measurementArrowsColor,
                                                                                                                                                      _measurementArrowCapSize,
                                                                                                                                                      _measurementArrowLineThickness * heightImage);

            startPoint = matrixOverview * heightArrowStart * offscreenToOnSizeRatio;
            endPoint = matrixOverview * heightArrowEnd * offscreenToOnSizeRatio;
            // The bone height offset is drawn as a dashed line instead of an arrow.
            combinedImageForReport = DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.AddDashedLineAtImageLocations(combinedImageForReport,
                                                                                                                                                            startPoint.x + marginLeft,
                                                                                                                                                            startPoint.y,
                                                                                                                                                            endPoint.x + marginLeft,
                                                                                                                                                            endPoint.y,
                                                                                                                                                            measurementArrowsColor,
                                                                                                                                                            _measurementArrowLineThickness * heightImage,
                                                                                                                                                            DashStyle.Dash);

            // Labels start 60 pixels plus marginLeft right of their anchor, 80 pixels in total
            // here.
            int measurementTextOffsetXInPixel = marginLeft + 60;
            var lengthLabelPosition = matrixOverview * lengthArrowCenter * offscreenToOnSizeRatio;

            // A known value is formatted with the configured length precision plus ' mm'; a null
            // value is replaced by the translated not-available text, and the translated
            // description follows in brackets.
            string measurementText = ((implantConfig.SelectedImplantLengthOfficialForDisplay != null) ?
                                    UserInputFloat.ToString((double)implantConfig.SelectedImplantLengthOfficialForDisplay, DentalData.Config.ApplicationSettings.ImplantPlanningLibraryLengthDecimalPrecision, false) + " mm" :
                                    ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"]) + " (" + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Image.ImplantLength"] + ")";

            combinedImageForReport = ReportImageGeneratorHelper.AddLabelAtImageLocation(combinedImageForReport,
                                                                                        measurementText,
                                                                                        lengthLabelPosition.x + measurementTextOffsetXInPixel,
                                                                                        lengthLabelPosition.y,
                                                                                        _fontSizeForTextLabels,
                                                                                        _fontNameForImageTextLabels,
                                                                                        ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
                                                                                        ReportImageGeneratorHelper.TextLabelAlignment.Left);

            // The platform label takes its x from the second view's alignment point and its y from
            // the side view's length arrow center, so it stays level with the length label.
            var platformLabelPosition = matrixOverhang * endImplantVertical * ratioOverhangScreenShotScaling;
            var platformLabelHeightPosition = matrixOverview * lengthArrowCenter * offscreenToOnSizeRatio;

            measurementText = ((implantConfig.SelectedImplantPlatformDiameterOfficialForDisplay != null) ?
                                UserInputFloat.ToString((double)implantConfig.SelectedImplantPlatformDiameterOfficialForDisplay, DentalData.Config.ApplicationSettings.ImplantPlanningLibraryLengthDecimalPrecision, false) + " mm" :
                                ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"]) + " (Ø " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Platform"] + ")";

            combinedImageForReport = ReportImageGeneratorHelper.AddLabelAtImageLocation(combinedImageForReport,
                                                                                        measurementText,
                                                                                        platformLabelPosition.x + overviewWidth + overviewOverhangPadding + marginLeft,
                                                                                        platformLabelHeightPosition.y,
                                                                                        _fontSizeForTextLabels,
                                                                                        _fontNameForImageTextLabels,
                                                                                        ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
                                                                                        ReportImageGeneratorHelper.TextLabelAlignment.Left);

            // Body label anchor: the length arrow center raised to the body arrow's height.
            var bodyArrowEndscreenPosition = matrixOverview * bodyLabelAnchor * offscreenToOnSizeRatio;
            measurementText = ((implantConfig.SelectedImplantBodyDiameterOfficialForDisplay != null) ?
                               UserInputFloat.ToString((double)implantConfig.SelectedImplantBodyDiameterOfficialForDisplay, DentalData.Config.ApplicationSettings.ImplantPlanningLibraryLengthDecimalPrecision, false) + " mm" :
                               ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"]) + " (Ø " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Body"] + ")";

            combinedImageForReport = ReportImageGeneratorHelper.AddLabelAtImageLocation(combinedImageForReport,
                                                                                        measurementText,
                                                                                        bodyArrowEndscreenPosition.x + measurementTextOffsetXInPixel,
                                                                                        bodyArrowEndscreenPosition.y,
                                                                                        _fontSizeForTextLabels,
                                                                                        _fontNameForImageTextLabels,
                                                                                        ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
                                                                                        ReportImageGeneratorHelper.TextLabelAlignment.Left);

            return combinedImageForReport;
        }

        /// <summary>
        /// Builds a sleeve image with two views. On top is a view across the asymmetric axis and
        /// its perpendicular, drawn without shading; below is a side view across the asymmetric and
        /// occlusal axes. An inner-diameter arrow and label go on the upper image and a height
        /// arrow and label on the lower one, with texts from item. implantPart serves only to tell
        /// whether the tooth is lower.
        /// </summary>
        public System.Drawing.Image GetOverviewImageForSleeve(DentalData.ToothPart implantPart,
                                                              DentalData.ToothPart sleevePart,
                                                              SurgicalGuideProtocolInformationItem item)
        {
            // Any missing input throws while a debugger is attached and returns null otherwise.
            if (implantPart == null || sleevePart == null || item == null || sleevePart.Tooth.SurgicalGuideConfiguration == null || sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve == null)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Dear developer: Why are mandatory sleeve input information invalid?");
                }

                return null;
            }

            var sleeveConfig = sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve;

            // The load-time matrix times the world matrix converts configured axes into scene
            // directions; without a configured axis the part's own axis is kept, and an axis
            // marked specified but null becomes a zero vector.
            var sleeveMatrix = sleevePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Identity;
            var sleeveMatrixCombined = sleeveMatrix * sleevePart.MatrixToWorld;

            var sleeveAxisOcclusal = sleevePart.AxisOcclusal;
            if (sleeveConfig.AxisOcclusalSpecified)
                sleeveAxisOcclusal = sleeveMatrixCombined.MultDirMatrix(sleeveConfig.AxisOcclusal ?? Vec3.Zero);

            var sleeveAxisAsymmetric = sleevePart.AxisMesial;
            if (sleeveConfig.AxisAsymmetricSpecified)
                sleeveAxisAsymmetric = sleeveMatrixCombined.MultDirMatrix(sleeveConfig.AxisAsymmetric ?? Vec3.Zero);

            var boundinBox = sleevePart.GetBoundingBoxO_XY(sleeveAxisOcclusal);
            var sleeveBoxCenter = boundinBox.Center;

            // The window width is the larger of the sleeve's extent along the asymmetric axis and
            // across it, so the sleeve fits either way.
            double socketHeightInMesialDirection = sleevePart.EstimateHeight(sleeveAxisAsymmetric);
            double boundinBoxOX = sleevePart.EstimateHeight(sleeveAxisAsymmetric.GetNormalized().Cross(sleeveAxisOcclusal).GetNormalized());
            double socketHeightInSpanningDirection = Math.Max(socketHeightInMesialDirection, boundinBoxOX);

            double socketHeightInVerticalDirection = sleevePart.EstimateHeight(sleeveAxisOcclusal);
            var verticalSleeveWindow = sleeveAxisAsymmetric.GetNormalized() * socketHeightInSpanningDirection;
            var horizontalSleeveWindow = sleeveAxisOcclusal.GetNormalized() * socketHeightInVerticalDirection;
            // Bottom-left of the side view: the box center moved back half of each window side.
            var sleeveBoxCenterStart = sleeveBoxCenter - (verticalSleeveWindow.GetNormalized() * (socketHeightInSpanningDirection * 0.5) + horizontalSleeveWindow.GetNormalized() * (socketHeightInVerticalDirection * 0.5));

            // The height arrow runs along the occlusal axis at 0.6 of the width from the box
            // center and spans the sleeve height; its midpoint anchors the height label.
            var arrowOffsetInAsymmetricDirection = socketHeightInSpanningDirection * 0.6;
            var heightArrowStart = sleeveBoxCenter + (verticalSleeveWindow.GetNormalized() * arrowOffsetInAsymmetricDirection + horizontalSleeveWindow.GetNormalized() * (socketHeightInVerticalDirection * 0.5));
            var heightArrowEnd = sleeveBoxCenter + (verticalSleeveWindow.GetNormalized() * arrowOffsetInAsymmetricDirection - horizontalSleeveWindow.GetNormalized() * (socketHeightInVerticalDirection * 0.5));
            var heightArrowCenter = heightArrowEnd + (heightArrowStart - heightArrowEnd) / 2.0;

            var verticalSleeveWindowHeight = sleeveAxisAsymmetric.GetNormalized() * socketHeightInSpanningDirection;
            // For a lower-jaw tooth the cross direction is reversed, which mirrors the upper
            // image.
            var sleeveAxisAsymmetricCross = sleeveAxisAsymmetric.GetNormalized().Cross(sleeveAxisOcclusal).GetNormalized() * socketHeightInSpanningDirection;

            var isLower = implantPart.Tooth.IsLower;
            if (isLower == true)
                sleeveAxisAsymmetricCross *= -1;

            // Corner of the upper image: the box center moved back half the width along the
            // asymmetric axis and half along the cross direction, giving a square window.
            var horizontalSleeveWindowHeightLeft = sleeveBoxCenter - (verticalSleeveWindowHeight.GetNormalized() * (socketHeightInSpanningDirection * 0.5) + sleeveAxisAsymmetricCross.GetNormalized() * (socketHeightInSpanningDirection * 0.5));
            // The inner-diameter arrow runs along the asymmetric axis through the configured
            // reference point, or the box center when it is null, over the official inner
            // diameter, or 1.0 when null; a diameter of 3.0 reaches 1.5 to each side.
            var textAnchorLeft = (sleeveConfig.ReferencePointInCurrentScene ?? sleeveBoxCenter) - sleeveAxisAsymmetric.GetNormalized() * (sleeveConfig.OfficialInnerDiameter ?? 1.0f) * 0.5;
            var textAnchorRight = (sleeveConfig.ReferencePointInCurrentScene ?? sleeveBoxCenter) + sleeveAxisAsymmetric.GetNormalized() * (sleeveConfig.OfficialInnerDiameter ?? 1.0f) * 0.5;
            var innerDiameterLabelAnchor = (sleeveConfig.ReferencePointInCurrentScene ?? sleeveBoxCenter) + verticalSleeveWindowHeight.GetNormalized() * arrowOffsetInAsymmetricDirection;

            List<ViewerObject> toHideObjectsOverview = new List<ViewerObject>();
            toHideObjectsOverview.Add(sleevePart);

            System.Drawing.Image imageOverview;
            var helpingSceneOverview = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
            Matrix4 matrixOverview = Matrix4.Identity;
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverview))
            {
                imageOverview = this.GenerateOffscreenImage(helpingSceneOverview,
                                                            _offscreenImageHeightInMM,
                                                            DPI,
                                                            sleeveBoxCenterStart,
                                                            verticalSleeveWindow,
                                                            horizontalSleeveWindow,
                                                            restoreProjectionSettingsAndMatrices: false);
                matrixOverview = helpingSceneOverview.ScreenMatrix;
            }

            Matrix4 matrixOverhang = Matrix4.Identity;
            double ratioOverhangScreenShotScaling = 1;

            System.Drawing.Image imageOverhang;
            // withShading false makes the styling callback turn lighting off on the copied parts.
            var helpingSceneOverhang = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White, withShading: false);
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverhang))
            {
                imageOverhang = this.GenerateOffscreenImage(helpingSceneOverhang,
                                                           _offscreenImageHeightInMM,
                                                           DPI,
                                                           horizontalSleeveWindowHeightLeft,
                                                           verticalSleeveWindowHeight,
                                                           sleeveAxisAsymmetricCross,
                                                           restoreProjectionSettingsAndMatrices: false);

                // Brings the upper render to the side view's width, as in the implant image.
                ratioOverhangScreenShotScaling = (double)imageOverview.Width / (double)imageOverhang.Width;
                imageOverhang = ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                                                                    (int)(imageOverhang.Width * ratioOverhangScreenShotScaling),
                                                                                    (int)(imageOverhang.Height * ratioOverhangScreenShotScaling));
                matrixOverhang = helpingSceneOverhang.ScreenMatrix;
            }

            int overviewOverhangPadding = 70;
            System.Drawing.Image combinedImageForReport = new Bitmap(_offscreenImageWidthInPixel, _offscreenImageHeightInPixel);
            double heightOverhangAndPadding = (double)imageOverhang.Height + overviewOverhangPadding;
            double heightOverviewAndPadding = (double)imageOverview.Height + overviewOverhangPadding + 50;
            // Stacks both images with 70 pixels between them and 50 more counted below, and scales
            // everything to fill the offscreen height. Heights of 1000 and 2000 against 3000
            // pixels give 3000 / (1070 + 2120), about 0.94.
            double offscreenToOnSizeRatio = _offscreenImageHeightInPixel / (heightOverhangAndPadding + heightOverviewAndPadding);

            // Folded into the upper ratio so its screen coordinates land on the resized upper
            // image.
            ratioOverhangScreenShotScaling *= offscreenToOnSizeRatio;
            imageOverhang = ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                                                  (int)(imageOverhang.Width * offscreenToOnSizeRatio),
                                                                  (int)(imageOverhang.Height * offscreenToOnSizeRatio));

            imageOverview = ReportImageGeneratorHelper.ResizeImage(imageOverview,
                                                                  (int)(imageOverview.Width * offscreenToOnSizeRatio),
                                                                  (int)(imageOverview.Height * offscreenToOnSizeRatio));

            int marginLeft = 0;
            // The side view is drawn below the upper image and the gap, so its projected points
            // shift down by marginTop.
            int marginTop = imageOverhang.Height + overviewOverhangPadding;

            using (var g = Graphics.FromImage(combinedImageForReport))
            using (imageOverhang)
            using (imageOverview)
            {
                g.FillRectangle(Brushes.White, 0, 0, combinedImageForReport.Width, combinedImageForReport.Height);
                g.DrawImage(imageOverhang, marginLeft, 0);
                g.DrawImage(imageOverview, marginLeft, marginTop);
            }
            ((Bitmap)combinedImageForReport).SetResolution((float)DPI, (float)DPI);

            double heightImage = (double)combinedImageForReport.Height / (double)DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.sizeInPixel(_imageHeightForReportInMM, DPI);

            Color measurementArrowsColor = Color.FromArgb(_defaultLineColorMedia.A, _defaultLineColorMedia.R, _defaultLineColorMedia.G, _defaultLineColorMedia.B);
            // The upper image starts at the top edge, so its arrow gets no vertical shift.
            var startPoint = matrixOverhang * textAnchorLeft * ratioOverhangScreenShotScaling;
            var endPoint = matrixOverhang * textAnchorRight * ratioOverhangScreenShotScaling;
            combinedImageForReport = ReportImageGeneratorHelper.AddArrowAtImageLocations(combinedImageForReport,
                                                                                         startPoint.x + marginLeft,
                                                                                         startPoint.y,
                                                                                         endPoint.x + marginLeft,
                                                                                         endPoint.y,
                                                                                         measurementArrowsColor,
                                                                                         _measurementArrowCapSize,
                                                                                         _measurementArrowLineThickness * heightImage);

            startPoint = matrixOverview * heightArrowStart * offscreenToOnSizeRatio;
            endPoint = matrixOverview * heightArrowEnd * offscreenToOnSizeRatio;
            combinedImageForReport = ReportImageGeneratorHelper.AddArrowAtImageLocations(combinedImageForReport,
                                                                                         startPoint.x + marginLeft,
                                                                                         startPoint.y + marginTop,
                                                                                         endPoint.x + marginLeft,
                                                                                         endPoint.y + marginTop,
                                                                                         measurementArrowsColor,
                                                                                         _measurementArrowCapSize,
                                                                                         _measurementArrowLineThickness * heightImage);

            int measurementTextOffsetXInPixel = marginLeft + 60;
            // Inner-diameter label 60 pixels right of its anchor, which lies at the arrow offset
            // along the asymmetric axis from the reference point.
            var innerDiameterLabelPosition = matrixOverhang * innerDiameterLabelAnchor * ratioOverhangScreenShotScaling;
            var textLabelLine1 = item.SleeveInnerDiameterForDisplay + " (Ø " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Inner"] + ")";

            combinedImageForReport = ReportImageGeneratorHelper.AddLabelAtImageLocation(combinedImageForReport,
                                                                                        textLabelLine1,
                                                                                        innerDiameterLabelPosition.x + measurementTextOffsetXInPixel,
                                                                                        innerDiameterLabelPosition.y,
                                                                                        _fontSizeForTextLabels,
                                                                                        _fontNameForImageTextLabels,
                                                                                        ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
                                                                                        ReportImageGeneratorHelper.TextLabelAlignment.Left);

            // Height label at the height arrow's midpoint, moved down with the side view.
            var heightLabelPosition = matrixOverview * heightArrowCenter * offscreenToOnSizeRatio;
            var textLabelLine2 = item.SleeveHeightForDisplay + " (" + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Image.SleeveHeight"] + ")";
            combinedImageForReport = ReportImageGeneratorHelper.AddLabelAtImageLocation(combinedImageForReport,
                                                                                        textLabelLine2,
                                                                                        heightLabelPosition.x + measurementTextOffsetXInPixel,
                                                                                        heightLabelPosition.y + marginTop,
                                                                                        _fontSizeForTextLabels,
                                                                                        _fontNameForImageTextLabels,
                                                                                        ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
                                                                                        ReportImageGeneratorHelper.TextLabelAlignment.Left);

            return combinedImageForReport;
        }

        /// <summary>
        /// Builds a universal sleeve image. A side view of sleeve and implant together fills the
        /// offscreen height and is centered vertically; to its right is an unshaded top view of the
        /// sleeve alone. Arrows and labels mark the sleeve height, the distance from the sleeve top
        /// to the implant's apical end, and the inner diameter. Unlike the plain sleeve image, the
        /// axes fall back to the implant's axes.
        /// </summary>
        public System.Drawing.Image GetOverviewImageForUniversalSleeve(DentalData.ToothPart implantPart,
                                                              DentalData.ToothPart sleevePart,
                                                              SurgicalGuideProtocolInformationItem item)
        {
            if (implantPart == null || sleevePart == null || item == null || sleevePart.Tooth.SurgicalGuideConfiguration == null || sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve == null)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Dear developer: Why are mandatory sleeve input information invalid?");
                }

                return null;
            }

            var sleeveConfig = sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve;
            var sleeveMatrix = sleevePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Identity;
            var sleeveMatrixCombined = sleeveMatrix * sleevePart.MatrixToWorld;

            var sleeveAxisOcclusal = implantPart.AxisOcclusal;
            if (sleeveConfig.AxisOcclusalSpecified)
                sleeveAxisOcclusal = sleeveMatrixCombined.MultDirMatrix(sleeveConfig.AxisOcclusal ?? Vec3.Zero);

            var sleeveAxisAsymmetric = implantPart.AxisMesial;
            if (sleeveConfig.AxisAsymmetricSpecified)
                sleeveAxisAsymmetric = sleeveMatrixCombined.MultDirMatrix(sleeveConfig.AxisAsymmetric ?? Vec3.Zero);

            var boundinBox = sleevePart.GetBoundingBoxO_XY(sleeveAxisOcclusal);
            var sleeveBoxCenter = boundinBox.Center;

            double socketHeightInMesialDirection = sleevePart.EstimateHeight(sleeveAxisAsymmetric);
            double boundinBoxOX = sleevePart.EstimateHeight(sleeveAxisAsymmetric.GetNormalized().Cross(sleeveAxisOcclusal).GetNormalized());
            double socketHeightInSpanningDirection = Math.Max(socketHeightInMesialDirection, boundinBoxOX);
            // The window width is the larger of the sleeve width and the implant width, the latter
            // from doubled lengths of the first two axes of the implant's oriented box, so both
            // parts fit.
            var windowBoxImplant = implantPart.BoundingBoxO;

            var implantHightX = windowBoxImplant.GetAxis(0).Length * 2.0;
            var windowBoxImplantY = implantPart.BoundingBoxO;
            var implantHightY = windowBoxImplantY.GetAxis(1).Length * 2.0;
            double implantHeightInSpanningDirection = Math.Max(implantHightX, implantHightY);

            double heightInSpanningDirection = Math.Max(socketHeightInSpanningDirection, implantHeightInSpanningDirection);

            double sleeveHightInVerticalDirection = sleevePart.EstimateHeight(sleeveAxisOcclusal);
            double implantHeightInVerticalDirection = implantPart.EstimateHeight(sleeveAxisOcclusal);
            var horizontalSleeveWindow = sleeveAxisAsymmetric.GetNormalized() * heightInSpanningDirection;
            // The side view's height is item.SleeveReferenceToApicalImplantEnd along the occlusal
            // axis, the distance the distance label prints; the axis is used here without
            // normalizing.
            var verticalSleeveWindow = sleeveAxisOcclusal * item.SleeveReferenceToApicalImplantEnd;
            // Bottom-left corner taken from the implant center: half the width back along the
            // asymmetric axis and half the implant height down the occlusal axis.
            var sleeveBoxCenterStartForVertikalHSleevwHigt = implantPart.GetCenter() - (horizontalSleeveWindow.GetNormalized() * heightInSpanningDirection * 0.5 + sleeveAxisOcclusal * (implantHeightInVerticalDirection * 0.5));

            var arrowOffsetInAsymmetricDirection = heightInSpanningDirection * 0.6;
            // The sleeve height arrow lies 0.6 of the width on the negative asymmetric side of the
            // sleeve center, from half the sleeve height above to half below.
            var sleeveHeightArrowStart = sleeveBoxCenter - (horizontalSleeveWindow.GetNormalized() * arrowOffsetInAsymmetricDirection - verticalSleeveWindow.GetNormalized() * (sleeveHightInVerticalDirection * 0.5));
            var sleeveHeightArrowEnd = sleeveBoxCenter - (horizontalSleeveWindow.GetNormalized() * arrowOffsetInAsymmetricDirection + verticalSleeveWindow.GetNormalized() * (sleeveHightInVerticalDirection * 0.5));
            var sleeveHeightArrowCenter = sleeveHeightArrowEnd + (sleeveHeightArrowStart - sleeveHeightArrowEnd) / 2.0;

            // The distance arrow runs on the positive side, from the sleeve top at that offset to
            // the implant bottom at the same offset.
            var distanceArrowStart = sleeveBoxCenter + (horizontalSleeveWindow.GetNormalized() * arrowOffsetInAsymmetricDirection + verticalSleeveWindow.GetNormalized() * (sleeveHightInVerticalDirection * 0.5));
            var distanceArrowEnd = implantPart.GetCenter() + (horizontalSleeveWindow.GetNormalized() * arrowOffsetInAsymmetricDirection - verticalSleeveWindow.GetNormalized() * (implantHeightInVerticalDirection * 0.5));

            // Top view axes: side is occlusal × asymmetric and up is occlusal × side, both scaled
            // to the sleeve width alone, and the corner centers the sleeve box in that square.
            var sleeveAxisSide = sleeveAxisOcclusal.Cross(sleeveAxisAsymmetric).GetNormalized();
            var sleeveTopViewRight = sleeveAxisSide.GetNormalized() * socketHeightInSpanningDirection;
            var sleeveTopViewUp = sleeveAxisOcclusal.Cross(sleeveAxisSide).GetNormalized() * socketHeightInSpanningDirection;
            var sleeveTopViewBottomLeft = sleeveBoxCenter - (sleeveTopViewRight.GetNormalized() * socketHeightInSpanningDirection * 0.5 + sleeveTopViewUp.GetNormalized() * socketHeightInSpanningDirection * 0.5);

            var innerArrowStart = (sleeveConfig.ReferencePointInCurrentScene ?? sleeveBoxCenter) - sleeveAxisAsymmetric.GetNormalized() * (sleeveConfig.OfficialInnerDiameter ?? 1.0f) * 0.5;
            var innerArrowEnd = (sleeveConfig.ReferencePointInCurrentScene ?? sleeveBoxCenter) + sleeveAxisAsymmetric.GetNormalized() * (sleeveConfig.OfficialInnerDiameter ?? 1.0f) * 0.5;
            // The inner-diameter label anchor lies 0.6 of the sleeve width below the reference
            // point along the top view's up direction.
            var innerLabelAnchor = (sleeveConfig.ReferencePointInCurrentScene ?? sleeveBoxCenter) - sleeveTopViewUp.GetNormalized() * socketHeightInSpanningDirection * 0.6;

            // The list is edited between renders: both parts for the side view, then only the
            // implant, then only the sleeve for the top view; the order of these edits decides
            // what each render shows.
            List<ViewerObject> toHideObjectsOverview = new List<ViewerObject>();
            toHideObjectsOverview.Add(sleevePart);
            toHideObjectsOverview.Add(implantPart);

            System.Drawing.Image imageOverview;
            var helpingSceneOverview = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
            Matrix4 matrixOverview = Matrix4.Identity;
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverview))
            {
                imageOverview = this.GenerateOffscreenImage(helpingSceneOverview,
                                                _offscreenImageHeightInMM,
                                                DPI,
                                                sleeveBoxCenterStartForVertikalHSleevwHigt,
                                                horizontalSleeveWindow,
                                                verticalSleeveWindow,
                                                restoreProjectionSettingsAndMatrices: false);
                matrixOverview = helpingSceneOverview.ScreenMatrix;
            }

            toHideObjectsOverview.Remove(sleevePart);
            System.Drawing.Image imageImplant;
            var helpingSceneImplant = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneImplant))
            {
                // The implant-only render has the implant's width and the side view's height;
                // below, its width serves only as the target width for resizing the top view.
                var implantBottomLeft = implantPart.GetCenter() - (horizontalSleeveWindow.GetNormalized() * implantHeightInSpanningDirection * 0.5 + sleeveAxisOcclusal * (implantHeightInVerticalDirection * 0.5));
                var implantWindowRight = sleeveAxisAsymmetric.GetNormalized() * implantHeightInSpanningDirection;
                imageImplant = this.GenerateOffscreenImage(helpingSceneImplant,
                                                _offscreenImageHeightInMM,
                                                DPI,
                                                implantBottomLeft,
                                                implantWindowRight,
                                                verticalSleeveWindow,
                                                restoreProjectionSettingsAndMatrices: false);
            }

            Matrix4 matrixOverhang = Matrix4.Identity;

            toHideObjectsOverview.Remove(implantPart);
            toHideObjectsOverview.Add(sleevePart);

            double ratioOverhangScreenShotScaling = 1;

            System.Drawing.Image imageOverhang;
            var helpingSceneOverhang = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White, withShading: false);
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverhang))
            {
                imageOverhang = this.GenerateOffscreenImage(helpingSceneOverhang,
                                                                   _offscreenImageHeightInMM,
                                                                   DPI,
                                                                   sleeveTopViewBottomLeft,
                                                                   sleeveTopViewRight,
                                                                   sleeveTopViewUp,
                                                               restoreProjectionSettingsAndMatrices: false);

                ratioOverhangScreenShotScaling = (double)imageImplant.Width / (double)imageOverhang.Width;
                imageOverhang = DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                                                                    (int)(imageOverhang.Width * ratioOverhangScreenShotScaling),
                                                                                    (int)(imageOverhang.Height * ratioOverhangScreenShotScaling));
                matrixOverhang = helpingSceneOverhang.ScreenMatrix;
            }

            int marginLeft = 0;
            int overviewOverhangPadding = 300;

            System.Drawing.Image combinedImageForReport = new Bitmap(_offscreenImageWidthInPixel, _offscreenImageHeightInPixel);
            // Side-by-side layout: the side view is scaled to the bitmap height, and if its scaled
            // width plus the top view's and the 300-pixel gap exceeds the bitmap width, both
            // ratios shrink by the width ratio.
            double offscreenToOnSizeRatio = (double)combinedImageForReport.Height / (double)imageOverview.Height;
            int combinedWidth = (int)(imageOverview.Width * offscreenToOnSizeRatio) + (int)(imageOverhang.Width * offscreenToOnSizeRatio) + (int)(2.0 * marginLeft) + overviewOverhangPadding;
            if (combinedWidth > combinedImageForReport.Width)
            {
                offscreenToOnSizeRatio *= (double)combinedImageForReport.Width / (double)combinedWidth;
                ratioOverhangScreenShotScaling *= (double)combinedImageForReport.Width / (double)combinedWidth;
            }

            imageOverview = ReportImageGeneratorHelper.ResizeImage(imageOverview,
                                                    (int)(imageOverview.Width * offscreenToOnSizeRatio),
                                                    (int)(combinedImageForReport.Height * offscreenToOnSizeRatio));

            imageOverhang = ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                   (int)(imageOverhang.Width * offscreenToOnSizeRatio),
                                   (int)(imageOverhang.Height * offscreenToOnSizeRatio));

            int overhangLeft = imageOverview.Width + marginLeft + overviewOverhangPadding;
            // Centers the resized side view vertically; the top view uses the same top offset, and
            // every projected point below adds marginTop.
            int marginTop = (int)((combinedImageForReport.Height - imageOverview.Height) * 0.5);

            using (var g = Graphics.FromImage(combinedImageForReport))
            using (imageOverview)
            using (imageOverhang)
            {
                g.FillRectangle(Brushes.White, 0, 0, combinedImageForReport.Width, combinedImageForReport.Height);
                g.DrawImage(imageOverview, marginLeft, marginTop);
                g.DrawImage(imageOverhang, overhangLeft, marginTop);
            }
            ((Bitmap)combinedImageForReport).SetResolution((float)DPI, (float)DPI);

            double heightImage = (double)combinedImageForReport.Height / (double)DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.sizeInPixel(_imageHeightForReportInMM, DPI);

            // Side-view arrows add marginLeft and marginTop; top-view positions add overhangLeft
            // instead of marginLeft.
            var startPoint = matrixOverview * sleeveHeightArrowStart * offscreenToOnSizeRatio;
            var endPoint = matrixOverview * sleeveHeightArrowEnd * offscreenToOnSizeRatio;
            Color measurementArrowsColor = Color.FromArgb(_defaultLineColorMedia.A, _defaultLineColorMedia.R, _defaultLineColorMedia.G, _defaultLineColorMedia.B);
            combinedImageForReport = ReportImageGeneratorHelper.AddArrowAtImageLocations(combinedImageForReport,
                                                                                         startPoint.x + marginLeft,
                                                                                         startPoint.y + marginTop,
                                                                                         endPoint.x + marginLeft,
                                                                                         endPoint.y + marginTop,
                                                                                         measurementArrowsColor,
                                                                                         _measurementArrowCapSize,
                                                                                         _measurementArrowLineThickness * heightImage);

            startPoint = matrixOverview * distanceArrowStart * offscreenToOnSizeRatio;
            endPoint = matrixOverview * distanceArrowEnd * offscreenToOnSizeRatio;
            combinedImageForReport = ReportImageGeneratorHelper.AddArrowAtImageLocations(combinedImageForReport,
                                                                                         startPoint.x + marginLeft,
                                                                                         startPoint.y + marginTop,
                                                                                         endPoint.x + marginLeft,
                                                                                         endPoint.y + marginTop,
                                                                                         measurementArrowsColor,
                                                                                         _measurementArrowCapSize,
                                                                                         _measurementArrowLineThickness * heightImage);

            startPoint = matrixOverhang * innerArrowStart * ratioOverhangScreenShotScaling;
            endPoint = matrixOverhang * innerArrowEnd * ratioOverhangScreenShotScaling;
            combinedImageForReport = ReportImageGeneratorHelper.AddArrowAtImageLocations(combinedImageForReport,
                                                                                          startPoint.x + overhangLeft,
                                                                                          startPoint.y + marginTop,
                                                                                          endPoint.x + overhangLeft,
                                                                                          endPoint.y + marginTop,
                                                                                          measurementArrowsColor,
                                                                                          _measurementArrowCapSize,
                                                                                          _measurementArrowLineThickness * heightImage);

            var sleeveHeightLabelPosition = matrixOverview * sleeveHeightArrowCenter * offscreenToOnSizeRatio;
            int measurementTextOffsetXInPixel = marginLeft + 60;
            int measurementTextOffsetYInPixel = 30;
            // The label spans two lines and is centered 180 pixels, three times the 60-pixel
            // offset, left of the arrow midpoint.
            var textLabelLine1 = item.SleeveHeightForDisplay + Environment.NewLine + "(" + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Image.SleeveHeight"] + ")";

            combinedImageForReport = ReportImageGeneratorHelper.AddLabelAtImageLocation(combinedImageForReport,
                                                                                        textLabelLine1,
                                                                                        sleeveHeightLabelPosition.x + marginLeft - (3 * measurementTextOffsetXInPixel),
                                                                                        sleeveHeightLabelPosition.y + marginTop,
                                                                                        _fontSizeForTextLabels,
                                                                                        _fontNameForImageTextLabels,
                                                                                        ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
                                                                                        ReportImageGeneratorHelper.TextLabelAlignment.Center);

            //Distance to the anchor point on the rim
            var heightArrowEndscreenPosition = matrixOverview * distanceArrowEnd * offscreenToOnSizeRatio;
            // Distance rounded to two decimals with the default ToString; the label sits 60 pixels
            // right of and 200 pixels above the distance arrow's end.
            var textLabelLine2 = Math.Round(item.SleeveReferenceToApicalImplantEnd, 2).ToString() + " mm" + Environment.NewLine + "(" + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveReferencePointToApicalImplantEnd.Description"] + ")";

            combinedImageForReport = ReportImageGeneratorHelper.AddLabelAtImageLocation(combinedImageForReport,
                                                                                        textLabelLine2,
                                                                                        heightArrowEndscreenPosition.x + marginLeft + measurementTextOffsetXInPixel,
                                                                                        heightArrowEndscreenPosition.y + marginTop - 200,
                                                                                        _fontSizeForTextLabels,
                                                                                        _fontNameForImageTextLabels,
                                                                                        ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
                                                                                        ReportImageGeneratorHelper.TextLabelAlignment.Left);

            //Inner diameter (i.e the window)
            var anchorPointOnSleeveEndscreenPosition = matrixOverhang * innerLabelAnchor * ratioOverhangScreenShotScaling;
            // Centered under the top view, 30 pixels below the projected anchor.
            var textLabelLine3 = item.SleeveInnerDiameterForDisplay + " (Ø " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Inner"] + ")";

            combinedImageForReport = ReportImageGeneratorHelper.AddLabelAtImageLocation(combinedImageForReport,
                                                                                        textLabelLine3,
                                                                                        anchorPointOnSleeveEndscreenPosition.x + overhangLeft,
                                                                                        anchorPointOnSleeveEndscreenPosition.y + marginTop + measurementTextOffsetYInPixel,
                                                                                        _fontSizeForTextLabels,
                                                                                        _fontNameForImageTextLabels,
                                                                                        ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
                                                                                        ReportImageGeneratorHelper.TextLabelAlignment.Center
                                                                                        );

            return combinedImageForReport;
        }

        /// <summary>
        /// Returns the scene height for a drill protocol step. For the implant and for the
        /// suppression pin it adds twice the part's distance from the sleeve location to the part's
        /// height along the sleeve's occlusal axis, and returns the larger; a distance of 10 and a
        /// height of 12 give 10 + (10 + 12) = 32. The tooth needs a sleeve configuration, a sleeve,
        /// an implant and one of three pin types, tried in the order listed.
        /// </summary>
        public double CalculateOverviewImageForProtocolStepHeight(DentalData.Tooth tooth)
        {
            var sleeveConfig = tooth.SurgicalGuideConfiguration.Sleeve;
            var sleevePanelPosition = tooth[ToothPartType.Sleeve].Location;
            // Without an axis in the current scene the world Z axis is used.
            var sleeveAxisOcclusal = sleeveConfig.AxisOcclusalInCurrentScene ?? Vec3.AxisZ;
            var implantPart = tooth[ToothPartType.Implant];
            var suppressionPin = tooth[ToothPartType.FillingBur_SuppressionPin] ?? tooth[ToothPartType.FillingBur_SuppressionPin_Fixation] ?? tooth[ToothPartType.FillingBur_SuppressionPin_Reduced];

            var implantToSleevePanel = sleevePanelPosition.distanceTo(implantPart.Location);
            var suppressionPinToSleevePanel = sleevePanelPosition.distanceTo(suppressionPin.Location);

            var implantEndToConnector = implantToSleevePanel + implantPart.EstimateHeight(sleeveAxisOcclusal);
            var suppressionPinEndToConnector = suppressionPinToSleevePanel + suppressionPin.EstimateHeight(sleeveAxisOcclusal);

            return Math.Max(implantToSleevePanel + implantEndToConnector, suppressionPinToSleevePanel + suppressionPinEndToConnector);
        }

        /// <summary>
        /// Renders a drill protocol step straight from the sleeve's own scene rather than a helping
        /// scene. It first colors the suppression pin, the filling bur assembly when present, and
        /// the sleeve, and these colors and the white background stay on that scene afterwards. It
        /// also writes three line heights into stepInfoItem, scaled to a 225-pixel step image.
        /// </summary>
        public System.Drawing.Image GetOverviewImageForProtocolStep(DentalData.Tooth tooth,
                                                                    DrillProtocolStepInformationItem stepInfoItem,
                                                                    double geometryHeight)
        {
            var sleeveConfig = tooth.SurgicalGuideConfiguration.Sleeve;
            var sleevePart = tooth[ToothPartType.Sleeve];
            var implantPart = tooth[ToothPartType.Implant];
            var suppressionPin = tooth[ToothPartType.FillingBur_SuppressionPin] ?? tooth[ToothPartType.FillingBur_SuppressionPin_Fixation] ?? tooth[ToothPartType.FillingBur_SuppressionPin_Reduced];
            var fillingBurAssembly = tooth[ToothPartType.FillingBurAssembly];
            var implantMatrix = implantPart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Identity;
            var implantMatrixCombined = implantMatrix * implantPart.MatrixToWorld;

            var implantConfig = implantPart.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig;
            var sleeveAxisOcclusal = sleeveConfig.AxisOcclusalInCurrentScene ?? Vec3.AxisZ;
            var drillAxisAsymmetric = sleeveConfig.AxisAsymmetricInCurrentScene ?? Vec3.AxisZ;

            suppressionPin.ColorDiffuse = DentalData.Config.ColorParams.GetColor("SurgicalGuideReport.GeneralDrillColorForProtocoStep");
            if (fillingBurAssembly != null)
            {
                fillingBurAssembly.ColorDiffuse = DentalData.Config.ColorParams.GetColor("SurgicalGuideReport.GeneralDrillHandleColorForProtocoStep");
            }

            ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(sleevePart, sleeveConfig.SleeveReferenceColor);

            var sleevePanelPositionPoint = sleevePart.Location;
            int imageHeight = 225;
            // The window is 138/225 of geometryHeight wide, about 19.6 for a height of 32, runs
            // across occlusal × asymmetric and is centered on the sleeve location.
            double planeHeight = (double)138 / (double)imageHeight * geometryHeight;
            var endDrillWidth = sleeveAxisOcclusal.GetNormalized().Cross(drillAxisAsymmetric.GetNormalized()) * planeHeight;
            var endDrillVertical = sleeveAxisOcclusal.GetNormalized() * geometryHeight;

            var sleeveCenterStart = sleevePanelPositionPoint - (endDrillWidth.GetNormalized() * planeHeight * 0.5 + endDrillVertical * 0.5);

            var scene = sleevePart.Scene;
            scene.BackColor = System.Drawing.Color.White;
            var image = this.GenerateOffscreenImage(scene,
                                                   _offscreenImageHeightInMM,
                                                   DPI,
                                                   sleeveCenterStart,
                                                   endDrillWidth,
                                                   endDrillVertical,
                                                   restoreProjectionSettingsAndMatrices: false);

            // Three reference points: the sleeve top at half its height above its location, the
            // implant's bone height offset point through its combined matrix, and the implant
            // bottom at half its height below its location.
            var sleeveTop = sleevePart.Location + sleeveAxisOcclusal * sleevePart.EstimateHeight(sleeveAxisOcclusal) * 0.5;
            var implantHalfHeight = sleeveAxisOcclusal * implantPart.EstimateHeight(sleeveAxisOcclusal) * 0.5;
            var implantCenterVerticalOffset = implantConfig.SelectedAxisOcclusal * (implantConfig.SelectedBoneHeightOffset ?? 0);
            var implantCenterVerticalOffsetCombined = implantMatrixCombined * implantCenterVerticalOffset;
            var implantBottom = implantPart.Location - implantHalfHeight;

            // Both operands are taken as double, so the quotient keeps its fraction. For example,
            // 4724 / 2362 gives 2 and 4724 / 3000 gives about 1.575.
            double ratioOverhangScreenShotScaling = (double)_offscreenImageWidthInPixel / (double)image.Height;
            // The world points are projected with the scene's screen matrix after rendering and
            // multiplied by the scaling above before the step ratio is applied.
            var heightArrowEndscreenPosition = scene.ScreenMatrix * implantCenterVerticalOffsetCombined * ratioOverhangScreenShotScaling;
            var sleeveTopScreenPosition = scene.ScreenMatrix * sleeveTop * ratioOverhangScreenShotScaling;
            var implantBottomScreenPosition = scene.ScreenMatrix * implantBottom * ratioOverhangScreenShotScaling;

            double constantValue = 0.5;
            double stepImageToOffscreenRatio = (double)imageHeight / (double)image.Height;
            // Each line height maps a projected y into the 225-pixel step image and subtracts 0.5;
            // for an image 2250 pixels high the factor is 0.1, so a scaled y of 1200 gives 119.5.
            stepInfoItem.SleeveTopLineHeight = stepImageToOffscreenRatio * sleeveTopScreenPosition.y - constantValue;
            stepInfoItem.ImplantTopLineHeight = stepImageToOffscreenRatio * heightArrowEndscreenPosition.y - constantValue;
            stepInfoItem.ImplantBottomLineHeight = stepImageToOffscreenRatio * implantBottomScreenPosition.y - constantValue;

            return image;
        }

        /// <summary>
        /// Renders the same two implant views as GetOverviewImageForImplant, but stacks them with
        /// the second view on top and adds no arrows or labels; the bitmap is sized to the resized
        /// images rather than the offscreen area.
        /// </summary>
        public System.Drawing.Image GetImplantOverviewImageForDrillProtocol(DentalData.ToothPart implantPart)
        {
            if (implantPart == null || implantPart.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig == null)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Dear developer: Why are mandatory implant input information invalid?");
                }

                return null;
            }

            var implantConfig = implantPart.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig;

            var implantAxisOcclusal = implantPart.AxisOcclusal.GetNormalized();
            var implantAxisMesial = implantPart.AxisMesial.GetNormalized();

            var boundinBoxOX = implantPart.GetBoundingBoxO_XY(implantAxisOcclusal).GetAxis(0).Length * 2.0;
            var boundinBoxOY = implantPart.GetBoundingBoxO_XY(implantAxisOcclusal).GetAxis(1).Length * 2.0;
            var heightInApicalDirection = Math.Max(boundinBoxOX, boundinBoxOY);

            var endImplantMesial = implantAxisMesial * heightInApicalDirection;
            var implantHeight = implantPart.EstimateHeight(implantAxisOcclusal);
            var downOverhang = 0.0;
            if ((implantConfig.SelectedBoneHeightOffset ?? 0) > implantConfig.SelectedReferenceHeightOffset)
                downOverhang = Math.Abs((implantConfig.SelectedBoneHeightOffset ?? 0) - implantConfig.SelectedReferenceHeightOffset);

            var endImplantAxisOcclusal = implantAxisOcclusal * ((1.0 + 0.05) * implantHeight + downOverhang);

            var implantCenterStart = implantPart.GetBoundingBoxO_XY(implantAxisOcclusal).Center - (endImplantMesial.GetNormalized() * heightInApicalDirection * 0.5 + implantAxisOcclusal * (implantHeight * 0.5));

            var implantAxisMesialCross = (implantPart.AxisOcclusal.Cross(implantPart.AxisMesial)).GetNormalized() * heightInApicalDirection * 1.05;
            var implantCenterHorizontalAlignment = implantPart.GetBoundingBoxO_XY(implantAxisOcclusal).Center - (endImplantMesial * 0.5 + implantAxisMesialCross * 0.5);

            List<ViewerObject> toHideObjectsOverview = new List<ViewerObject>();
            toHideObjectsOverview.Add(implantPart);

            System.Drawing.Image imageOverview;
            var helpingSceneOverview = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverview))
            {
                imageOverview = this.GenerateOffscreenImage(helpingSceneOverview,
          _offscreenImageHeightInMM,
          DPI,
          implantCenterStart,
          endImplantMesial,
          endImplantAxisOcclusal,
          restoreProjectionSettingsAndMatrices: false);
            }


            double ratioOverhangScreenShotScaling = 1;

            System.Drawing.Image imageOverhang;
            var helpingSceneOverhang = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverhang))
            {
                imageOverhang = this.GenerateOffscreenImage(helpingSceneOverhang,
                                                _offscreenImageHeightInMM,
                                                DPI,
                                                implantCenterHorizontalAlignment,
                                                endImplantMesial,
                                                implantAxisMesialCross,
                                                restoreProjectionSettingsAndMatrices: false);
                ratioOverhangScreenShotScaling = (double)imageOverview.Width / (double)imageOverhang.Width;
                imageOverhang = ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                                                                    (int)(imageOverhang.Width * ratioOverhangScreenShotScaling),
                                                                                    (int)(imageOverhang.Height * ratioOverhangScreenShotScaling));
            }

            int overviewOverhangPadding = 70;
            double heightOverhangAndPadding = (double)imageOverhang.Height + overviewOverhangPadding;
            double heightOverviewAndPadding = (double)imageOverview.Height + overviewOverhangPadding + 50;
            // Same vertical fitting as the sleeve image, 70 pixels between the images and 50 more
            // counted; the extra 50 pixels are not part of the bitmap height below.
            double offscreenToOnSizeRatio = _offscreenImageHeightInPixel / (heightOverhangAndPadding + heightOverviewAndPadding);
            imageOverhang = ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                                    (int)(imageOverhang.Width * offscreenToOnSizeRatio),
                                                    (int)(imageOverhang.Height * offscreenToOnSizeRatio));

            imageOverview = ReportImageGeneratorHelper.ResizeImage(imageOverview,
                                                (int)(imageOverview.Width * offscreenToOnSizeRatio),
                                                (int)(imageOverview.Height * offscreenToOnSizeRatio));

            int marginLeft = 0;
            int marginTop = imageOverhang.Height + overviewOverhangPadding;

            // Width is the wider of the two resized images, height their sum plus the gap.
            var combinedImageForReport = new Bitmap(imageOverhang.Width > imageOverview.Width ? imageOverhang.Width + marginLeft
                                                                                              : imageOverview.Width + marginLeft,
                                                         overviewOverhangPadding + imageOverhang.Height + imageOverview.Height);

            using (var g = Graphics.FromImage(combinedImageForReport))
            using (imageOverhang)
            using (imageOverview)
            {
                g.FillRectangle(Brushes.White, 0, 0, combinedImageForReport.Width, combinedImageForReport.Height);
                g.DrawImage(imageOverhang, marginLeft, 0);
                g.DrawImage(imageOverview, marginLeft, marginTop);
            }
            combinedImageForReport.SetResolution((float)DPI, (float)DPI);

            return combinedImageForReport;
        }

        /// <summary>
        /// Renders the same two sleeve views as GetOverviewImageForSleeve, upper image above the
        /// side view, with no arrows or labels, on a bitmap sized to the resized images.
        /// </summary>
        public System.Drawing.Image GetSleeveOverviewImageForDrillProtocol(DentalData.ToothPart implantPart,
                                                             DentalData.ToothPart sleevePart)
        {
            if (implantPart == null || sleevePart == null || sleevePart.Tooth.SurgicalGuideConfiguration == null || sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve == null)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Dear developer: Why are mandatory sleeve input information invalid?");
                }

                return null;
            }

            var sleeveConfig = sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve;

            var sleeveMatrix = sleevePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Identity;
            var sleeveMatrixCombined = sleeveMatrix * sleevePart.MatrixToWorld;

            var sleeveAxisOcclusal = sleevePart.AxisOcclusal;
            if (sleeveConfig.AxisOcclusalSpecified)
                sleeveAxisOcclusal = sleeveMatrixCombined.MultDirMatrix(sleeveConfig.AxisOcclusal ?? Vec3.Zero);

            var sleeveAxisAsymmetric = sleevePart.AxisMesial;
            if (sleeveConfig.AxisAsymmetricSpecified)
                sleeveAxisAsymmetric = sleeveMatrixCombined.MultDirMatrix(sleeveConfig.AxisAsymmetric ?? Vec3.Zero);

            var boundinBox = sleevePart.GetBoundingBoxO_XY(sleeveAxisOcclusal);
            var sleeveBoxCenter = boundinBox.Center;

            double socketHeightInMesialDirection = sleevePart.EstimateHeight(sleeveAxisAsymmetric);
            double boundinBoxOX = sleevePart.EstimateHeight(sleeveAxisAsymmetric.GetNormalized().Cross(sleeveAxisOcclusal).GetNormalized());
            double socketHeightInSpanningDirection = Math.Max(socketHeightInMesialDirection, boundinBoxOX);

            double socketHeightInVerticalDirection = sleevePart.EstimateHeight(sleeveAxisOcclusal);
            var verticalSleeveWindow = sleeveAxisAsymmetric.GetNormalized() * socketHeightInSpanningDirection;
            var horizontalSleeveWindow = sleeveAxisOcclusal.GetNormalized() * socketHeightInVerticalDirection;
            var sleeveBoxCenterStart = sleeveBoxCenter - (verticalSleeveWindow.GetNormalized() * (socketHeightInSpanningDirection * 0.5) + horizontalSleeveWindow.GetNormalized() * (socketHeightInVerticalDirection * 0.5));

            var verticalSleeveWindowHeight = sleeveAxisAsymmetric.GetNormalized() * socketHeightInSpanningDirection;

            var sleeveAxisAsymmetricCross = sleeveAxisAsymmetric.GetNormalized().Cross(sleeveAxisOcclusal).GetNormalized() * socketHeightInSpanningDirection;

            var isLower = implantPart.Tooth.IsLower;
            if (isLower == true)
                sleeveAxisAsymmetricCross *= -1;

            var horizontalSleeveWindowHeightLeft = sleeveBoxCenter - (verticalSleeveWindowHeight.GetNormalized() * (socketHeightInSpanningDirection * 0.5) + sleeveAxisAsymmetricCross.GetNormalized() * (socketHeightInSpanningDirection * 0.5));

            List<ViewerObject> toHideObjectsOverview = new List<ViewerObject>();
            toHideObjectsOverview.Add(sleevePart);

            System.Drawing.Image imageOverview;
            var helpingSceneOverview = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);

            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverview))
            {
                imageOverview = this.GenerateOffscreenImage(helpingSceneOverview,
                                                _offscreenImageHeightInMM,
                                                DPI,
                                                sleeveBoxCenterStart,
                                                verticalSleeveWindow,
                                                horizontalSleeveWindow,
                                                restoreProjectionSettingsAndMatrices: false);
            }

            double ratioOverhangScreenShotScaling = 1;
            System.Drawing.Image imageOverhang;
            var helpingSceneOverhang = this.GetHelpingScene(ParentScene, toHideObjectsOverview, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White, withShading: false);
            using (var offscreenReturner = this.OffscreenSceneReturnerFactory.Invoke(helpingSceneOverhang))
            {
                imageOverhang = this.GenerateOffscreenImage(helpingSceneOverhang,
                                                           _offscreenImageHeightInMM,
                                                           DPI,
                                                           horizontalSleeveWindowHeightLeft,
                                                           verticalSleeveWindowHeight,
                                                           sleeveAxisAsymmetricCross,
                                                           restoreProjectionSettingsAndMatrices: false);

                ratioOverhangScreenShotScaling = (double)imageOverview.Width / (double)imageOverhang.Width;
                imageOverhang = ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                                                                    (int)(imageOverhang.Width * ratioOverhangScreenShotScaling),
                                                                                    (int)(imageOverhang.Height * ratioOverhangScreenShotScaling));
            }

            int overviewOverhangPadding = 70;
            double heightOverhangAndPadding = (double)imageOverhang.Height + overviewOverhangPadding;
            double heightOverviewAndPadding = (double)imageOverview.Height + overviewOverhangPadding + 50;
            double offscreenToOnSizeRatio = _offscreenImageHeightInPixel / (heightOverhangAndPadding + heightOverviewAndPadding);

            imageOverhang = ReportImageGeneratorHelper.ResizeImage(imageOverhang,
                                                                  (int)(imageOverhang.Width * offscreenToOnSizeRatio),
                                                                  (int)(imageOverhang.Height * offscreenToOnSizeRatio));

            imageOverview = ReportImageGeneratorHelper.ResizeImage(imageOverview,
                                                                  (int)(imageOverview.Width * offscreenToOnSizeRatio),
                                                                  (int)(imageOverview.Height * offscreenToOnSizeRatio));

            int marginLeft = 0;
            int marginTop = imageOverhang.Height + overviewOverhangPadding;

            var combinedImageForReport = new Bitmap(imageOverhang.Width > imageOverview.Width ? imageOverhang.Width + marginLeft
                                                                                              : imageOverview.Width + marginLeft,
                                                              overviewOverhangPadding + imageOverhang.Height + imageOverview.Height);

            using (var g = Graphics.FromImage(combinedImageForReport))
            using (imageOverhang)
            using (imageOverview)
            {
                g.FillRectangle(Brushes.White, 0, 0, combinedImageForReport.Width, combinedImageForReport.Height);
                g.DrawImage(imageOverhang, marginLeft, 0);
                g.DrawImage(imageOverview, marginLeft, marginTop);
            }
            combinedImageForReport.SetResolution((float)DPI, (float)DPI);

            return combinedImageForReport;
        }

        #region Implant / Sleeve drawing helper functions

        /// <summary>
        /// Renders a scene window, given by a corner and two side vectors, into an image. The
        /// height comes from the millimetre height at the given DPI, and the width keeps the
        /// window's aspect: sides 6 and 12 long with 2000 pixels of height give a width of 1000,
        /// never below 1. It returns null for non-positive inputs or an uninitialized scene and
        /// throws FailedOffscreenRenderedImageException when no image comes back.
        /// </summary>
        private System.Drawing.Image GenerateOffscreenImage(Scene scene,
                                                            double imageHeightInMm,
                                                            double dpi,
                                                            DentalBaseDotNet.Vec3 bottomLeft,
                                                            DentalBaseDotNet.Vec3 right,
                                                            DentalBaseDotNet.Vec3 up,
                                                            bool restoreProjectionSettingsAndMatrices = true)
        {
            if (dpi <= 0 || imageHeightInMm <= 0)
                return null;

            int height = DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility.ReportImageGeneratorHelper.sizeInPixel(imageHeightInMm, dpi);
            int width = Math.Max(1, (int)((right.Length / up.Length) * height));
            if (!scene.IsInitialized)
                return null;

            // Forces a draw with projection planes updated before capturing, without recomputing
            // the bounding box.
            scene.EnforceDrawNow(updateProjectionPlanes: true, recalcBoundingBox: false, forceUpdate: true);

            System.Drawing.Image imageForReport = scene.DrawToImage(bottomLeft,
                                                                    right,
                                                                    up,
                                                                    width,
                                                                    restoreProjectionSettingsAndMatrices);

            if (imageForReport == null)
            {
                throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered image is null");
            }

            return imageForReport;
        }

        /// <summary>
        /// Adds a bidirectional 3D arrow between start and end, both moved by arrowoffset, and, for
        /// non-empty text, a text object at centerOfMeasuringObject plus textoffset. The color
        /// comes from the main window's LineColorForPrinting resource, black when absent. Body
        /// radius is 0.03 of the length and the body-to-head length ratio 0.3, both times
        /// arrowBodyToHeadScaleFactor; the head radius is 2.5 times the body radius.
        /// </summary>
        private void AddArrowMeasurements(Scene scene, DentalBaseDotNet.Vec3 centerOfMeasuringObject, DentalBaseDotNet.Vec3 start, DentalBaseDotNet.Vec3 end, DentalBaseDotNet.Vec3 arrowoffset, string text, DentalBaseDotNet.Vec3 textoffset, double textAlignment, double arrowBodyToHeadScaleFactor)
        {
            var measurementStandardColorMedia = (System.Windows.Application.Current.MainWindow?.TryFindResource("LineColorForPrinting") is System.Windows.Media.Color)
                                                 ? (System.Windows.Media.Color)System.Windows.Application.Current.MainWindow.TryFindResource("LineColorForPrinting")
                                                 : System.Windows.Media.Color.FromRgb(0, 0, 0);

            var measurementStandardColor = System.Drawing.Color.FromArgb(measurementStandardColorMedia.A,
                                                                         measurementStandardColorMedia.R,
                                                                         measurementStandardColorMedia.G,
                                                                         measurementStandardColorMedia.B);

            LineSegment arrowLine = new LineSegment(start + arrowoffset, end + arrowoffset);
            ArrowObject arrow = new ArrowObject(scene, arrowLine);
            arrow.Bidirectional = true;
            arrow.SerializationDisabled = true;
            arrow.IsAddedToViewer = true;


            arrow.Wireframe = false;
            arrow.Lighting = false;
            arrow.ColorDiffuse = measurementStandardColor;

            arrow.BodyRadiusToLengthRatio = 0.03 * arrowBodyToHeadScaleFactor;
            arrow.HeadRadiusToBodyRadiusRatio = 2.5;
            arrow.BodyHeadLengthRatio = 0.3 * arrowBodyToHeadScaleFactor;

            if (!string.IsNullOrEmpty(text))
            {
                var offsetLabel = new DentalBaseDotNet.TextObject(scene, text, 1);

                offsetLabel.Location = centerOfMeasuringObject + textoffset;
                offsetLabel.ColorDiffuse = measurementStandardColor;
                offsetLabel.FontSize = .85;
                offsetLabel.IsAddedToViewer = true;
                offsetLabel.VerticalAlignment = textAlignment;
            }
        }

        /// <summary>
        /// Callback signature for styling a copied object: the copy, the object it was copied from,
        /// and whether lighting should be on.
        /// </summary>
        public delegate void ViewerObjectDelegate(DentalBaseDotNet.ViewerObject vobj, DentalBaseDotNet.ViewerObject originalObject, bool withShading);

        /// <summary>
        /// Takes a scene from the manager's pool and puts in a copy of each listed mesh tooth part,
        /// sharing the original's mesh and taking its world matrix and opacity; other objects are
        /// skipped. Planning implants become secondary planning implants and skip the callback;
        /// other parts also take the render material and then go through vobjCallback. Returns null
        /// when parentScene is null or the pooled scene is not initialized.
        /// </summary>
        private DentalData.Scene GetHelpingScene(DentalData.Scene parentScene,
                                                 List<DentalBaseDotNet.ViewerObject> visibleObjects,
                                                 ViewerObjectDelegate vobjCallback,
                                                 System.Drawing.Color backgroundColor,
                                                 bool withShading = true)
        {
            if (parentScene != null)
            {
                var helpingScene = _offscreenScenesManager.GetSceneFromPool();

                foreach (var viewObj in visibleObjects)
                {
                    if (viewObj is DentalData.ToothPart && viewObj.IsMeshObject == true)
                    {
                        DentalData.ToothPart toothPart = viewObj as DentalData.ToothPart;
                        DentalData.ToothPart copiedToothPartPlanning = null;
                        if (viewObj is DentalData.ImplantPlanning.PlanningImplant)
                        {
                            var planningImplantPart = (viewObj as DentalData.ImplantPlanning.PlanningImplant);
                            copiedToothPartPlanning = ImplantPlanningHelper.CreateSecondaryPlanningImplantWithDummyTooth(planningImplantPart, helpingScene, planningImplantPart.ToothNumber);
                            // SetSharedMesh is called on the original with the copy as argument,
                            // so the copy shows the original's mesh.
                            planningImplantPart.SetSharedMesh(copiedToothPartPlanning);
                            copiedToothPartPlanning.MatrixToWorld = viewObj.MatrixToWorld;
                            copiedToothPartPlanning.Opacity = viewObj.Opacity;
                            copiedToothPartPlanning.IsAddedToViewer = true;
                            (copiedToothPartPlanning as DentalData.ImplantPlanning.PlanningImplant).UpdateVisualization();
                        }
                        else
                        {
                            copiedToothPartPlanning = new DentalData.ToothPart(toothPart.PartType,
                                                                        helpingScene);
                            toothPart.SetSharedMesh(copiedToothPartPlanning);
                            copiedToothPartPlanning.MatrixToWorld = viewObj.MatrixToWorld;
                            copiedToothPartPlanning.RenderMaterial = viewObj.RenderMaterial;
                            copiedToothPartPlanning.Opacity = viewObj.Opacity;
                            copiedToothPartPlanning.IsAddedToViewer = true;
                            if (vobjCallback != null)
                            {
                                vobjCallback(copiedToothPartPlanning, viewObj, withShading);
                            }
                        }

                    }
                }
                // Checked after copying, so an uninitialized pooled scene still receives the
                // copies but is not returned, and its background is left unchanged.
                if (helpingScene.IsInitialized)
                {
                    helpingScene.BackColor = backgroundColor;
                    return helpingScene;
                }
            }
            return null;
        }


        /// <summary>
        /// Report styling for a copied part: full opacity, no render effect, lighting from
        /// withShading. Sleeves get the metal color from the original part's tooth sleeve
        /// configuration, so originalObject must be a ToothPart whose tooth carries that
        /// configuration. Sleeves and fixation sleeves with an empty file name or '_hole' in it are
        /// hidden.
        /// </summary>
        public void SetViewerObjectPropertiesForReportOverviewImages(DentalBaseDotNet.ViewerObject vobj, DentalBaseDotNet.ViewerObject originalObject, bool withShading = true)
        {
            if (vobj is DentalData.ImplantPlanning.PlanningImplant) // implants are handled differently
            {
                return;
            }

            if (vobj is DentalData.ToothPart)
            {
                var vobjTooth = vobj as DentalData.ToothPart;
                vobjTooth.Opacity = 1.0;
                // Because opacity is reset here, any translucency wanted in an image must be
                // applied after this callback, as the merged guide render does.
                vobjTooth.SetRenderEffect(null);

                vobjTooth.Lighting = withShading;
                if (vobjTooth.PartType == DentalData.ToothPartType.Sleeve)
                {
                    ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(vobjTooth, (originalObject as DentalData.ToothPart).Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor);
                }
                if (vobjTooth.PartType == DentalData.ToothPartType.Sleeve || vobjTooth.PartType == DentalData.ToothPartType.FixationSleeve)
                {
                    if (string.IsNullOrEmpty(vobjTooth.FileName) || vobjTooth.FileName.Contains("_hole"))
                    {
                        vobjTooth.Visible = false;
                    }
                }
            }
        }
        #endregion
    }
}
