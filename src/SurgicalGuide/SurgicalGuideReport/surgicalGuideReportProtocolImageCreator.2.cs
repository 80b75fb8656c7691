/*
 * Renders the images for a surgical guide protocol report. These are a labelled overview of a
 * guide, measurement composites for an implant, a sleeve and a universal sleeve, a protocol-step
 * view, and two unannotated drill-protocol composites. Every method except the protocol-step one
 * builds a temporary scene with GetHelpingScene from copies of the chosen parts. It then renders
 * one or more views with GenerateOffscreenImage or Scene.DrawToImage and pastes the scaled views
 * onto a white bitmap. Measurement points are projected through each scene's ScreenMatrix to place
 * arrows and labels. Helper scenes pile up in _activeScenes until Clear or Dispose disposes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib.ImplantPlanning;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility;
using DentalHelperLib.SurgicalGuide.SurgicalGuideReport.Utility;
using DentalXLibrary;
using Welnodor.BaseClasses.Types.ImplantData;
using GalaSoft.MvvmLight.Ioc;
using Matrix4 = DentalBaseDotNet.Matrix4;
using Vec3 = DentalBaseDotNet.Vec3;
using Vec4 = DentalBaseDotNet.Vec4;
using Viewer = DentalBaseDotNet.Viewer;
using ViewerObject = DentalBaseDotNet.ViewerObject;
using OBox3 = DentalBaseDotNet.OBox3;
using CPlane = DentalBaseDotNet.CPlane;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport {
  /// <summary>
  /// Holds the report size, the font and the line colour given at construction, and owns every
  /// helper scene it creates. Call Dispose, or Clear between batches, to release those scenes. The
  /// creator must not be used after Dispose, because the scene list is then null.
  /// </summary>
  public class SurgicalGuideReportProtocolImageCreator : IDisposable {

    /// <summary>
    /// The single resolution used for every millimetre-to-pixel conversion, for the DrawToImage
    /// call in the guide overview and for SetResolution on the composite bitmaps.
    /// </summary>
    private const double DPI = 300.0;

    /// <summary>
    ///   Shift factor for measurements text
    /// </summary>
    private const double _measurementTextOffsetScalingForImplants = 0.75;

    private const double _measurementTextOffsetScalingForSleeves = 1.50;
    /// <summary>
    /// Derived in the constructor from the font family's ToString and passed as the font name to
    /// every label helper call.
    /// </summary>
    private string _fontNameForImageTextLabels = String.Empty;

    /// <summary>
    /// Off-screen canvases are this many times larger than the report image in millimetres, so
    /// drawing happens at high resolution. A 50 mm report height becomes a 200 mm off-screen height
    /// before conversion to pixels at DPI.
    /// </summary>
    private const int _offScreenImageDownScaleFactor = 4;
    /// <summary>
    /// Every initialized scene returned by GetHelpingScene is appended here, so that Clear can
    /// dispose it later.
    /// </summary>
    private List<Scene> _activeScenes = new List<Scene>();
    /// <summary>
    /// Report image size in millimetres as given by the caller. The height is also the basis of the
    /// line-thickness scale factor in the measurement images.
    /// </summary>
    private int _imageWidthForReportInMM;
    private int _imageHeightForReportInMM;
    /// <summary>
    /// Report size times _offScreenImageDownScaleFactor, computed once in the constructor; for
    /// example, a 60 mm width gives 240 mm.
    /// </summary>
    private int _offscreenImageWidthInMM;
    private int _offscreenImageHeightInMM;
    /// <summary>
    /// Pixel size of the off-screen canvas at DPI. It sizes the blank composites in the implant,
    /// sleeve and universal-sleeve methods, and its width scales the projected points in the
    /// protocol-step method.
    /// </summary>
    private int _offscreenImageWidthInPixel;
    private int _offscreenImageHeightInPixel;
    /// <summary>
    /// Supplies the ridge spline, the jaw top axis and the additional parts for the guide overview
    /// image.
    /// </summary>
    public Jaw _jaw;

    /// <summary>
    ///   Font Size of Label in screenshots and the like
    /// </summary>
    private const int _fontSizeForTextLabels = 18;

    /// <summary>
    ///   Size of arrow triangle at the end of measurements / lines
    /// </summary>
    private const int _measurementArrowCapSize = 3;

    /// <summary>
    ///   Thickness of measerument / drawings line in pixels when creating an image
    /// </summary>
    private const int _measurementArrowLineThickness = 4;

    /// <summary>
    /// Passed to DrawToImage as the cap on the vertical pixel count, and only in the guide overview
    /// render.
    /// </summary>
    private const int MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION = 16384;

    /// <summary>
    /// The viewer every helper scene shares through ViewerSharingParent. When it is null,
    /// GetHelpingScene returns null.
    /// </summary>
    public Scene ParentScene { get; private set; }
    private System.Windows.Media.FontFamily _fontFamilyForImageTextLabels;
    /// <summary>
    /// Colour of every arrow and dashed measurement line. It comes from the application resource
    /// LineColorForPrinting, with black as the fallback.
    /// </summary>
    private System.Windows.Media.Color _defaultLineColorMedia;
    /// <summary>
    /// Used by GetHelpingScene to create and initialize each new Scene on the UI thread.
    /// </summary>
    private UIThreadCaller _uIThreadCaller;

    /// <summary>
    /// Callback signature for GetHelpingScene. It receives the copy, the original part and the
    /// shading flag, and is called once for each copied part that is not an implant.
    /// </summary>
    public delegate void ViewerObjectDelegate(ViewerObject vobj, ViewerObject originalObject, bool withShading);

    /// <summary>
    /// Stores the inputs and precomputes the off-screen sizes. The font family must not be null,
    /// because ToString is called on it. Application.Current.MainWindow must exist, because the
    /// line colour resource is looked up on it.
    /// </summary>
    public SurgicalGuideReportProtocolImageCreator(Jaw jaw, Scene scene, int imageWidthForReportInMM, int imageHeightForReportInMM, System.Windows.Media.FontFamily fontFamilyForImageTextLabels, UIThreadCaller uIThreadCaller) {
      this._jaw = jaw;
      this.ParentScene = scene;
      this._imageWidthForReportInMM = imageWidthForReportInMM;
      this._imageHeightForReportInMM = imageHeightForReportInMM;
      this._fontFamilyForImageTextLabels = fontFamilyForImageTextLabels;
      _fontNameForImageTextLabels = _fontFamilyForImageTextLabels.ToString();

      // Both off-screen dimensions are derived before the pixel conversion, so the pixel sizes
      // follow the scaled millimetre values.
      _offscreenImageWidthInMM = _imageWidthForReportInMM * _offScreenImageDownScaleFactor;
      _offscreenImageHeightInMM = _imageHeightForReportInMM * _offScreenImageDownScaleFactor;
      _offscreenImageWidthInPixel = ReportImageGeneratorHelper.sizeInPixel(_offscreenImageWidthInMM, DPI);
      _offscreenImageHeightInPixel = ReportImageGeneratorHelper.sizeInPixel(_offscreenImageHeightInMM, DPI);

      // The pattern match accepts only a Color resource. A missing resource, or one of any other
      // type, falls back to black.
      _defaultLineColorMedia = System.Windows.Application.Current.MainWindow.TryFindResource("LineColorForPrinting") is System.Windows.Media.Color col ? col : Colors.Black;

      _uIThreadCaller = uIThreadCaller;
    }

    /// <summary>
    /// Builds the overview of one guide together with the parts of the requested additional types
    /// for the given jaw, and labels sleeves and fixation sleeves. The view direction comes from a
    /// point on the ridge spline inside the span the guide covers. The result is cropped and
    /// returned as a WPF BitmapImage.
    /// </summary>
    public BitmapImage GetOverviewImageForSurgicalGuide(ToothPart guide, ToothPartTypeCollection additionalToothPartsInImage, JawType jawType) {
      var splineCurveScene = _jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve;
      // The first and last spline control points are each snapped to their nearest point on the
      // guide. These guide points are then mapped back onto the spline in the next steps.
      var nearestPoints = guide.findNearestPoint(splineCurveScene.GetControlPointPosition(0)).LocationGlobal;
      var nearestPointe = guide.findNearestPoint(splineCurveScene.GetControlPointPosition(splineCurveScene.ControlPointCount - 1)).LocationGlobal;
      // Placeholders of -1 that GetNearestRenderPoint fills through ref with the segment and the
      // point offset of the nearest render point.
      var segmentStart = -1;
      var segmentEnd = -1;
      var pointOffsetStart = -1;
      var pointOffsetEnd = -1;
      splineCurveScene.GetNearestRenderPoint(nearestPoints, ref segmentStart, ref pointOffsetStart);
      splineCurveScene.GetNearestRenderPoint(nearestPointe, ref segmentEnd, ref pointOffsetEnd);
      // t0 is the normalized spline parameter where the guide starts. t1 is the signed span from
      // there to the guide end, not the end parameter itself.
      var t0 = splineCurveScene.GetPointParameterBetween0And1(segmentStart, pointOffsetStart);
      var t1 = splineCurveScene.GetPointParameterBetween0And1(segmentEnd, pointOffsetEnd) - t0;
      // The centre of the guide's span decides which end to favour. For example, t0 = 0.2 and an
      // end at 0.6 give t1 = 0.4 and a centre of 0.4, which is below 0.5. The factor 0.3 is
      // chosen, so the sampled parameter is 0.2 + 0.4 * 0.3 = 0.32.
      var t1Center = t0 + t1 / 2.0;
      var pointOnRidge = new Vec3();
      splineCurveScene.RenderPointByParameterBetween0And1(t0 + t1 * (t1Center >= 0.5 ? 0.7 : 0.3), true, out pointOnRidge);

      // The guide's own occlusal axis is preferred. The jaw top axis replaces it when any
      // component is NaN or infinite.
      var currentOcclusalDirection = guide.AxisOcclusal;
      if (currentOcclusalDirection.isNaN_Or_Infinity) {
        currentOcclusalDirection = _jaw.ImplantPlanningData.JawAxisTop;
      }

      // The guide is appended after the requested part types, so the bounding box below includes
      // it.
      var listOfPartsToBeProjectedAndMerged = _jaw.AllPartsOfTypes(additionalToothPartsInImage);
      listOfPartsToBeProjectedAndMerged.Add(guide);

      // The box grows over every candidate part, including parts the jaw filter later drops, so
      // the framing covers all of them.
      var currentBoundingBoxO = OBox3.EmptyBox;
      List<ToothPart> listOfToothPartsForImage = new List<ToothPart>();
      foreach (var tp in listOfPartsToBeProjectedAndMerged) {
        currentBoundingBoxO.ExtendBy(tp.BoundingBoxO);

        // A fixation sleeve is kept only when an anchor pin owns it and that pin's jaw equals
        // jawType. A sleeve with no owning pin is skipped without a report.
        if (tp.PartType == ToothPartType.FIXATION_SLEEVE) {
          var ap = ImplantPlanningHelper.AnchorPins.Find(anchorPin => anchorPin.GetAssociatedPartOfType(tp.PartType) == tp);
          if (ap != null && ap.JawType == jawType) {
            listOfToothPartsForImage.Add(tp);
          }

          // A pin assigned to both jaws or to no jaw is reported through ErrorReporting and
          // processing continues. Such a sleeve is still kept if jawType itself has that same
          // value.
          if (ap != null && (ap.JawType == JawType.BOTH_JAWS || ap.JawType == JawType.NOT_SET)) {
            ErrorReporting.HandleException(new Exception("Anchor is not assigned to one particular jaw but to: " + ap.JawType.ToString()));
          }
        } else if (tp.PartType == ToothPartType.SURGICALGUIDE_SLEEVE && tp.JawType == jawType) {
          listOfToothPartsForImage.Add(tp);
        } else if (tp.JawType == jawType) {
          listOfToothPartsForImage.Add(tp);
        }
      }

      // GetHelpingScene expects ViewerObjects, so the kept parts are upcast without copying.
      var toothpartListView = listOfToothPartsForImage.ConvertAll<ViewerObject>(tp => tp);

      // Only the kept sleeves and fixation sleeves receive text labels in the render.
      var anchorPinsToDisplayLabel = listOfToothPartsForImage.FindAll(tp=>tp.PartType == ToothPartType.SURGICALGUIDE_SLEEVE||tp.PartType == ToothPartType.FIXATION_SLEEVE);
      // The box diagonal sets the length of both frame vectors, so the frame spans the whole box
      // in any orientation.
      var length = currentBoundingBoxO.Diagonal.Length;

      // The ridge point is used as a position vector in the cross product with the occlusal axis,
      // and the result is normalized. This gives the first frame direction.
      var directionToProjectCrownPoints = pointOnRidge.Cross(currentOcclusalDirection).GetNormalized();
      // A helper axis halfway between that direction and the occlusal axis. The next line removes
      // its component from the first direction, making the two orthogonal.
      var up = (directionToProjectCrownPoints + currentOcclusalDirection).GetNormalized();
      // After orthogonalizing, the direction is negated and scaled to the box diagonal. It becomes
      // the frame's vertical vector.
      directionToProjectCrownPoints = (directionToProjectCrownPoints - up * up.Dot(directionToProjectCrownPoints)).GetNormalized() * -length;
      // The cross product yields the second in-plane axis, scaled to the diagonal. It becomes the
      // frame's horizontal vector.
      up = directionToProjectCrownPoints.Cross(up).GetNormalized() * length;
      // The frame is centred on the box, so its corner lies half of each frame vector away from
      // the box centre.
      var bottomLeft = currentBoundingBoxO.Center - (up * 0.5 + directionToProjectCrownPoints * 0.5);

      // The helper scene holds copies of the kept parts on a white background, styled by
      // SetViewerObjectPropertiesForReportOverviewImages.
      var helpingScene = GetHelpingScene(ParentScene, toothpartListView, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
      // The up variable is passed as the right vector and directionToProjectCrownPoints as the up
      // vector. DPI is passed both as the width in millimetres and as the resolution.
      var image = GenerateReportOverviewImageForMergedGuide(
          helpingScene,
          anchorPinsToDisplayLabel,
          DPI,
          DPI,
          bottomLeft, up, directionToProjectCrownPoints);

      // The GDI+ bitmap is cropped and converted to WPF, then disposed, because only the converted
      // copy leaves the method.
      image = ImageHelper.CropColorBorderInImage(image, image.Height / 2, image.Width / 2);
      var returnvalue = image.ConvertToWpfImage();
      image.Dispose();
      image = null;
      return returnvalue;
    }

    /// <summary>
    /// Renders the scene within the given frame at a fixed pixel width and then stamps a label
    /// beside each listed part. It returns null for a non-positive dpi or width, or for an
    /// uninitialized scene. It throws when rendering yields no image.
    /// </summary>
    private System.Drawing.Image GenerateReportOverviewImageForMergedGuide(Scene scene, List<ToothPart> toothpartsWithLabel, double imageWidthInMm, double dpi, Vec3 bottomLeft, Vec3 right, Vec3 up) {
      if (dpi <= 0 || imageWidthInMm <= 0) {
        return null;
      }

      // Pixel width from the width in millimetres at dpi. The vertical pixel count is left to
      // DrawToImage, within MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION.
      var imageWidth = ReportImageGeneratorHelper.sizeInPixel(imageWidthInMm, dpi);

      if (scene.IsInitialized) {
        // Normal of the image plane, built from the two frame vectors. It feeds the intersector
        // matrix built below.
        var direction = up.Cross(right).GetNormalized();
        var projection = new CPlane(-direction, bottomLeft);
        // The current TruSmile state is saved. If it is off but supported, it is switched on for
        // this render and switched off again after the labels are drawn.
        var currentTruSmileEnabled = RenderEffectProvider.TruSmileEnabled;
        if (!currentTruSmileEnabled) {
          if (RenderEffectProvider.TruSmileSupported) {
            RenderEffectProvider.SetDrawModes(RenderEffectDrawMode.Default, RenderEffectProvider.SmileDesignDrawMode);
          }
        }

        // Every mesh ToothPart in the scene receives the frame as its intersector_matrix
        // render-effect parameter before drawing.
        var intersectionMatrix = Matrix4.TransformationFromCoordinateSystem(right, up, direction, bottomLeft);
        foreach (var viewerObject in scene.ViewerObjects) {
          if (viewerObject is ToothPart && viewerObject.IsMeshObject) {
            viewerObject.SetRenderEffectParameter("intersector_matrix", intersectionMatrix);
            var toothPart = ((ToothPart)viewerObject);
            if (RenderEffectProvider.TruSmileSupported) {
              // Sleeves are left out of TruSmile, so the metal effect set by the property callback
              // stays on them.
              if (toothPart.PartType != ToothPartType.SURGICALGUIDE_SLEEVE) {
                RenderEffectProvider.ApplyTruSmile(toothPart, true, true);
              }
            }
            // Part types in the overview transparency set are drawn at half opacity. This
            // overrides the full opacity the property callback set on the copies.
            if (ToothPartTypeCollection.SurgicalGuideReportOverviewTransparentImageParts.Contains(toothPart.PartType)) {
              toothPart.Opacity = 0.5;
            }
          }
        }

        // The render keeps its projection (false), and ScreenMatrix is read right after it, so
        // label anchors map to this image's pixels.
        var offscreenImage = scene.DrawToImage(bottomLeft, right, up, imageWidth, false, MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION);
        // Label fill and outline colours come from the colour configuration and are converted to
        // WPF brushes for the label helper.
        var fontColorColor = DentalData.Config.ColorParams.GetColor("SurgicalGuideReportGuideOverviewImageTextObjectsTextColor");
        var fontOutlineColorColor = DentalData.Config.ColorParams.GetColor("SurgicalGuideReportGuideOverviewImageTextObjectsTextOutlineColor");

        var fontColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(fontColorColor.A, fontColorColor.R, fontColorColor.G, fontColorColor.B));
        var fontOutlineColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(fontOutlineColorColor.A, fontOutlineColorColor.R, fontOutlineColorColor.G, fontOutlineColorColor.B));

        var viewerMatrix = scene.ScreenMatrix;
        foreach (var tp in toothpartsWithLabel) {
          string text = string.Empty;
          var offset = 1.0;
          // For a sleeve, the label is shifted by half the body diameter when that diameter is
          // specified. Otherwise the raw value is used, or 5 when it is null. For example, a
          // specified 4.0 gives 2.0, while an unspecified null gives 5.0.
          if (tp.PartType == ToothPartType.SURGICALGUIDE_SLEEVE) {
            var sleeve = tp.Tooth.SurgicalGuideConfiguration.Sleeve;

            offset = sleeve.OfficialDiameterBodySpecified ? (sleeve.OfficialDiameterBody.Value * 0.5) : sleeve.OfficialDiameterBody ?? 5.0f;
            text = tp.Tooth.ToothNumberForDisplay;
          }
          else if (tp.PartType == ToothPartType.FIXATION_SLEEVE) {
            // A fixation sleeve is labelled with its anchor pin's index. With no pin, the failure
            // is reported and an empty label is still drawn.
            var ancorPin = ImplantPlanningHelper.AnchorPins.Find(ap => ap.GetAssociatedPartOfType(ToothPartType.FIXATION_SLEEVE)==tp);
            if (ancorPin != null) {
              text = ancorPin.PinIndex;
            }else
              ErrorReporting.HandleException(new Exception("No AnchorPin found for an FixationSleeve."));

          }
          else {
            // Any other part type throws only while a debugger is attached. Otherwise it gets an
            // empty label at offset 1.0.
            if (Debugger.IsAttached) {
              throw new Exception("Dear developer: An unexpected tooth part appeared, please check if this has to be handled separately");
            }
          }
          // The anchor is the part centre moved along the scene's right axis by the offset, so the
          // text starts beside the part rather than on it.
          var pointOnViewerObjectForLabel = scene.ViewAxisRight;
          Vec3 ps = tp.GetCenter() + pointOnViewerObjectForLabel * offset;
          var pointOnViewerObject = viewerMatrix * ps;

          // Labels are fixed at size 70 and left-aligned with a 7-point outline. Each call returns
          // the image that is used from then on.
          offscreenImage = ReportImageGeneratorHelper.AddLabelAtImageLocation(
            offscreenImage, text, pointOnViewerObject.x, pointOnViewerObject.y, 70.0f, _fontNameForImageTextLabels, ReportImageGeneratorHelper.TextLabelOrientation.Horizontal,
            ReportImageGeneratorHelper.TextLabelAlignment.Left, fontColor, true, fontOutlineColor, 7.0f);
        }
        if (!currentTruSmileEnabled) {
          if (RenderEffectProvider.TruSmileSupported) {
            RenderEffectProvider.SetDrawModes(RenderEffectDrawMode.Off, RenderEffectProvider.SmileDesignDrawMode);
          }
        }

        if (offscreenImage == null) {
          throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered overview image is null");
        }
        return offscreenImage;
      }

      return null;
    }

    /// <summary>
    /// Builds the implant measurement image. A side view (mesial by occlusal) is placed next to a
    /// platform view, and then the length, platform and body-diameter arrows, a dashed bone-level
    /// line and three labels are drawn. With invalid input it throws under a debugger and otherwise
    /// returns null.
    /// </summary>
    public System.Drawing.Image GetOverviewImageForImplant(ToothPart implantPart) {
      // implantPart.Tooth is dereferenced here, so a part without a tooth fails before reaching
      // the null return.
      if (implantPart == null || implantPart.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig == null) {
        if (Debugger.IsAttached) {
          throw new Exception("Dear developer: Why are mandatory implant input information invalid?");
        }
        else {
          return null;
        }
      }
      // The load-time mesh matrix (identity if absent) composed with the part's world matrix. It
      // places the bone reference point below.
      var matrixOcclusalBoneHeightOffset = implantPart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").GetValueOrDefault(Matrix4.Identity) * implantPart.MatrixToWorld;
      var implantConfiguration = implantPart.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig;

      var directionNormalized = implantPart.AxisOcclusal.GetNormalized();
      var directionMesialNormalized = implantPart.AxisMesial.GetNormalized();
      // View width is twice the larger of the first two axes of the box fitted around the occlusal
      // direction. For example, axes of 2.1 and 1.8 give a width of 4.2.
      var width = Math.Max(implantPart.GetBoundingBoxO_XY(directionNormalized).GetAxis(0).Length * 2.0, implantPart.GetBoundingBoxO_XY(directionNormalized).GetAxis(1).Length * 2.0);
      var widthMesial = directionMesialNormalized * width;
      var height = implantPart.EstimateHeight(directionNormalized);
      var boneHeight = 0.0;
      // Bone height counts only when the bone offset exceeds the reference offset. For example,
      // 1.5 against 0.5 gives 1.0, and the frame height becomes 1.05 * height + 1.0.
      if (implantConfiguration.SelectedBoneHeightOffset.GetValueOrDefault(0) > implantConfiguration.SelectedReferenceHeightOffset) {
        boneHeight = Math.Abs(implantConfiguration.SelectedBoneHeightOffset.GetValueOrDefault(0) - implantConfiguration.SelectedReferenceHeightOffset);
      }
      var heightOcclusal = directionNormalized * (1.05 * height + boneHeight);
      // The corner moves down by only half the implant height while the frame is taller, so the
      // extra 5% and the bone height add room above the implant.
      var origin = implantPart.GetBoundingBoxO_XY(directionNormalized).Center - (widthMesial.GetNormalized() * width * 0.5 + directionNormalized * height * 0.5);

      // At 0.6 of the width, the measurement lines sit 0.1 of the width beyond the frame's right
      // edge at 0.5. With a width of 4.2, that is 2.52 against 2.1, so the arrows fall in the
      // padding beside the view.
      var offsetBoneLevel = width * 0.6;
      // The length arrow runs from centre plus half the height to centre minus half the height,
      // offset sideways. The third point, at centre height, anchors the length label and the
      // vertical alignment of the second view.
      var topPointHeightLevel = implantPart.GetCenter() + (widthMesial.GetNormalized() * offsetBoneLevel + directionNormalized * height * 0.5);
      var bottomPointHeightLevel = implantPart.GetCenter() + (widthMesial.GetNormalized() * offsetBoneLevel - directionNormalized * height * 0.5);
      var upperpointOfHeightMeasurementLine = implantPart.GetCenter() + (widthMesial.GetNormalized() * offsetBoneLevel);

      // Up axis of the platform view: occlusal crossed with mesial, with a length of 1.05 times
      // the width.
      var directionPlatformNormalized = implantPart.AxisOcclusal.Cross(implantPart.AxisMesial).GetNormalized() * width * 1.05;
      var originPlatform = implantPart.GetBoundingBoxO_XY(directionNormalized).Center - (widthMesial * 0.5 + directionPlatformNormalized * 0.5);
      // The platform arrow spans plus and minus half the official platform diameter. A missing
      // diameter becomes 0, so both ends coincide.
      var endOfPlatformMeasurementLine = implantPart.GetCenter() + (widthMesial.GetNormalized() * offsetBoneLevel + directionPlatformNormalized.GetNormalized() * implantConfiguration.SelectedImplantPlatformDiameterOfficialForDisplay.GetValueOrDefault() * 0.5);
      var startOfPlatformMeasurementLine = implantPart.GetCenter() + (widthMesial.GetNormalized() * offsetBoneLevel - directionPlatformNormalized.GetNormalized() * implantConfiguration.SelectedImplantPlatformDiameterOfficialForDisplay.GetValueOrDefault() * 0.5);
      // Platform-view counterpart of the height-line anchor. Subtracting their projections gives
      // the vertical shift between the two views.
      var upperpointOfPlatformMeasurementLine = implantPart.GetBoundingBoxO_XY(directionNormalized).Center + widthMesial.GetNormalized() * offsetBoneLevel;

      // At 0.53 of the height along the occlusal axis, the body-diameter arrow lies 3% of the
      // height beyond the end at 0.5.
      var heightOcclusalOffsetToPassTroughBone = directionNormalized * height * 0.53;
      var firstStartPointBodyLine = implantPart.GetCenter() - implantPart.AxisMesial * implantConfiguration.SelectedImplantBodyDiameterOfficialForDisplay.GetValueOrDefault() * 0.5 + heightOcclusalOffsetToPassTroughBone;
      var firstEndPointBodyLine = implantPart.GetCenter() + implantPart.AxisMesial * implantConfiguration.SelectedImplantBodyDiameterOfficialForDisplay.GetValueOrDefault() * 0.5 + heightOcclusalOffsetToPassTroughBone;
      var upperpointOfBodyMeasurementLine = upperpointOfHeightMeasurementLine + heightOcclusalOffsetToPassTroughBone;

      // The bone reference is the selected occlusal axis scaled by the bone offset (0 if absent)
      // and mapped by the composed matrix. The dashed line extends 0.55 of the width to each side
      // of it.
      var boneReferenceOnImplantCenterLine = matrixOcclusalBoneHeightOffset * (implantConfiguration.SelectedAxisOcclusal * implantConfiguration.SelectedBoneHeightOffset.GetValueOrDefault());
      var startLineForBoneLevel = boneReferenceOnImplantCenterLine - implantPart.AxisMesial * width * 0.55;
      var endLineForBoneLevel = boneReferenceOnImplantCenterLine + implantPart.AxisMesial * width * 0.55;


      List<ViewerObject> visibleObjects = new List<ViewerObject>();
      visibleObjects.Add(implantPart);

      Matrix4 screenMatrix;
      var helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
      // Each helper scene is rendered without restoring its projection, and its ScreenMatrix is
      // read before the variable moves on to the next scene.
      var firstImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, origin, widthMesial, heightOcclusal, false);
      screenMatrix = helpingScene.ScreenMatrix;

      Matrix4 screenMatrixForReportImage;
      var firstImageScaleFactor = 1.0;

      helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
      var secondImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, originPlatform, widthMesial, directionPlatformNormalized, false);
      // The platform view is resized to the side view's width. For example, widths of 800 and 1000
      // give a factor of 0.8. The factor is kept to map platform-view coordinates.
      firstImageScaleFactor = firstImageToBeMerged.Width / (double)secondImageToBeMerged.Width;
      secondImageToBeMerged = secondImageToBeMerged.ResizeImage((int)(secondImageToBeMerged.Width * firstImageScaleFactor), (int)(secondImageToBeMerged.Height * firstImageScaleFactor));
      screenMatrixForReportImage = helpingScene.ScreenMatrix;

      // The left padding shifts the side view and all its overlays. The right padding is the gap
      // before the platform view.
      int imagePaddingLeft = 20;

      int imagePaddingRight = 800;

      // A new Bitmap starts transparent, so it is filled white after the views are scaled.
      System.Drawing.Image overallImageToBeMerged = new Bitmap(_offscreenImageWidthInPixel, _offscreenImageHeightInPixel); //empty image for implant measurements
      // First, the side view is scaled to the canvas height.
      var scaleFactor = overallImageToBeMerged.Height / (double)firstImageToBeMerged.Height;

      // Required width is both scaled views plus 50 times the left padding (1000 px) plus the
      // right padding. For example, with a 4000x2000 canvas and two views 1000 px wide and high,
      // the scale is 2 and the width 5800. The scale then shrinks to 2 * 4000 / 5800, about 1.38.
      var requiredImageWidth = (int)(firstImageToBeMerged.Width * scaleFactor) + (int)(secondImageToBeMerged.Width * scaleFactor) + (int)(50.0 * imagePaddingLeft) + imagePaddingRight;
      if (requiredImageWidth > overallImageToBeMerged.Width) {
        scaleFactor *= overallImageToBeMerged.Width / (double)requiredImageWidth;
        // The platform-view factor shrinks by the same ratio, so its projected points stay in step
        // with the resized view.
        firstImageScaleFactor *= overallImageToBeMerged.Width / (double)requiredImageWidth;
      }

      //scale images to have same dpi
      using (var firstImageGraphics = Graphics.FromImage(firstImageToBeMerged)) {
        // The height is the canvas height times the scale, which equals the scaled side-view
        // height whenever no width shrink applied.
        firstImageToBeMerged = firstImageToBeMerged.ResizeImage((int)(firstImageToBeMerged.Width * scaleFactor), (int)(overallImageToBeMerged.Height * scaleFactor));
      }
      using (var secondImageGraphics = Graphics.FromImage(secondImageToBeMerged)) {
        secondImageToBeMerged = secondImageToBeMerged.ResizeImage((int)(secondImageToBeMerged.Width * scaleFactor), (int)(secondImageToBeMerged.Height * scaleFactor));
      }


      // X position of the platform view: the side view's scaled width plus the right padding. The
      // left padding is not added.
      var offset = firstImageToBeMerged.Width + imagePaddingRight;
      // Only the y component is used. It lowers the platform view so that its anchor lines up with
      // the side view's height-line anchor.
      var heightOffsetBetweenImages = screenMatrix * upperpointOfHeightMeasurementLine * scaleFactor - screenMatrixForReportImage * upperpointOfPlatformMeasurementLine * firstImageScaleFactor;

      Vec3 originAscrewStartPoint;
      Vec3 originAscrewEndPoint;

      using (Graphics offScreenGraphics = Graphics.FromImage(overallImageToBeMerged)) {
        offScreenGraphics.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, overallImageToBeMerged.Width, overallImageToBeMerged.Height);
        offScreenGraphics.DrawImage(firstImageToBeMerged, imagePaddingLeft, 0);
        offScreenGraphics.DrawImage(secondImageToBeMerged, offset, (int)heightOffsetBetweenImages.y);

      }
      ((Bitmap)overallImageToBeMerged).SetResolution((float)DPI, (float)DPI);

      // Ratio of canvas height to report height in pixels, about the down-scale factor of 4. It
      // thickens the lines so they keep their intended thickness after the image is shrunk for the
      // report.
      var offScreenScaleFactor = (double)overallImageToBeMerged.Height / (double)ReportImageGeneratorHelper.sizeInPixel(_imageHeightForReportInMM, DPI);
      var arrowColor = System.Drawing.Color.FromArgb(_defaultLineColorMedia.A, _defaultLineColorMedia.R, _defaultLineColorMedia.G, _defaultLineColorMedia.B);
      // The side-view overlays are projected with the side view's matrix and scale, then shifted
      // right by the left padding.
      var startPlatform = screenMatrix * topPointHeightLevel * scaleFactor;
      var endPlatform = screenMatrix * bottomPointHeightLevel * scaleFactor;
      overallImageToBeMerged = ReportImageGeneratorHelper.AddArrowAtImageLocations(overallImageToBeMerged, startPlatform.x + imagePaddingLeft, startPlatform.y, endPlatform.x + imagePaddingLeft, endPlatform.y, arrowColor, _measurementArrowCapSize, offScreenScaleFactor * _measurementArrowLineThickness);

      startPlatform = screenMatrixForReportImage * endOfPlatformMeasurementLine * firstImageScaleFactor;
      endPlatform = screenMatrixForReportImage * startOfPlatformMeasurementLine * firstImageScaleFactor;
      // The platform arrow uses the platform view's matrix and factor, moved by the view's x
      // offset and the vertical shift.
      overallImageToBeMerged = ReportImageGeneratorHelper.AddArrowAtImageLocations(overallImageToBeMerged, startPlatform.x + firstImageToBeMerged.Width + imagePaddingRight, startPlatform.y + heightOffsetBetweenImages.y, endPlatform.x + firstImageToBeMerged.Width + imagePaddingRight, endPlatform.y + heightOffsetBetweenImages.y, arrowColor, _measurementArrowCapSize, offScreenScaleFactor * _measurementArrowLineThickness);

      startPlatform = screenMatrix * firstStartPointBodyLine * scaleFactor;
      endPlatform = screenMatrix * firstEndPointBodyLine * scaleFactor;
      overallImageToBeMerged = ReportImageGeneratorHelper.AddArrowAtImageLocations(overallImageToBeMerged, startPlatform.x + imagePaddingLeft, startPlatform.y, endPlatform.x + imagePaddingLeft, endPlatform.y, arrowColor, _measurementArrowCapSize, offScreenScaleFactor * _measurementArrowLineThickness);

      originAscrewStartPoint = screenMatrix * startLineForBoneLevel * scaleFactor;
      originAscrewEndPoint = screenMatrix * endLineForBoneLevel * scaleFactor;
      // The bone level is drawn as a dashed line in the side view with the same colour and
      // thickness as the arrows.
      overallImageToBeMerged = ReportImageGeneratorHelper.AddDashedLineAtImageLocations(overallImageToBeMerged, originAscrewStartPoint.x + imagePaddingLeft, originAscrewStartPoint.y, originAscrewEndPoint.x + imagePaddingLeft, originAscrewEndPoint.y, arrowColor, offScreenScaleFactor * _measurementArrowLineThickness, System.Drawing.Drawing2D.DashStyle.Dash);

      // Labels start 80 px right of their anchor: the 20 px padding plus 4 * 15.
      var additionalOffsetLabelX = imagePaddingLeft + _offScreenImageDownScaleFactor * 15;
      startPlatform = screenMatrix * upperpointOfHeightMeasurementLine * scaleFactor;
      // Values are formatted with the configured precision and a period as the decimal separator.
      // A null value shows the translated not-available text instead.
      var text = ((implantConfiguration.SelectedImplantLengthOfficialForDisplay == null) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : UserInputFloat.ToString(implantConfiguration.SelectedImplantLengthOfficialForDisplay.GetValueOrDefault(), DentalData.Config.ApplicationSettings.ImplantPlanningLibraryLengthDecimalPrecision, useCommaAsDecimalSeparator: false) + " mm") + " (" + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Image.ImplantLength"] + ")";
      overallImageToBeMerged = ReportImageGeneratorHelper.AddLabelAtImageLocation(overallImageToBeMerged, text, startPlatform.x + additionalOffsetLabelX, startPlatform.y, _fontSizeForTextLabels, _fontNameForImageTextLabels);

      startPlatform = screenMatrixForReportImage * upperpointOfPlatformMeasurementLine * firstImageScaleFactor;
      // The platform label takes its x from the platform view and its y from the side view's
      // height-line anchor.
      Vec3 screenMatrixInputForText = screenMatrix * upperpointOfHeightMeasurementLine * scaleFactor;
      text = ((implantConfiguration.SelectedImplantPlatformDiameterOfficialForDisplay == null) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : UserInputFloat.ToString(implantConfiguration.SelectedImplantPlatformDiameterOfficialForDisplay.GetValueOrDefault(), DentalData.Config.ApplicationSettings.ImplantPlanningLibraryLengthDecimalPrecision, useCommaAsDecimalSeparator: false) + " mm") + " (Ø " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Platform"] + ")";
      overallImageToBeMerged = ReportImageGeneratorHelper.AddLabelAtImageLocation(overallImageToBeMerged, text, startPlatform.x + firstImageToBeMerged.Width + imagePaddingRight + imagePaddingLeft, screenMatrixInputForText.y, _fontSizeForTextLabels, _fontNameForImageTextLabels);

      startPlatform = screenMatrix * upperpointOfBodyMeasurementLine * scaleFactor;
      text = ((implantConfiguration.SelectedImplantBodyDiameterOfficialForDisplay == null) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : UserInputFloat.ToString(implantConfiguration.SelectedImplantBodyDiameterOfficialForDisplay.GetValueOrDefault(), DentalData.Config.ApplicationSettings.ImplantPlanningLibraryLengthDecimalPrecision, useCommaAsDecimalSeparator: false) + " mm") + " (Ø " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Body"] + ")";
      overallImageToBeMerged = ReportImageGeneratorHelper.AddLabelAtImageLocation(overallImageToBeMerged, text, startPlatform.x + additionalOffsetLabelX, startPlatform.y, _fontSizeForTextLabels, _fontNameForImageTextLabels);

      return overallImageToBeMerged;
    }

    /// <summary>
    /// Builds the sleeve measurement image: a top view with an inner-diameter arrow stacked above a
    /// side view with a height arrow, both labelled from the item's display strings. With invalid
    /// input it throws under a debugger and otherwise returns null.
    /// </summary>
    public System.Drawing.Image GetOverviewImageForSleeve(ToothPart implantPart, ToothPart sleevePart, SurgicalGuideProtocolInformationItem item) {
      if (implantPart == null || sleevePart == null || item == null || sleevePart.Tooth.SurgicalGuideConfiguration == null || sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve == null) {
        if (Debugger.IsAttached) {
          throw new Exception("Dear developer: Why are mandatory sleeve input information invalid?");
        }
        else {
          return null;
        }
      }

      var sleeveConfiguration = sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve;
      var matrixOcclusalBoneHeightOffset = sleevePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").GetValueOrDefault(Matrix4.Identity) * sleevePart.MatrixToWorld;

      //consider matrices in case toothnumber has changed (move design)
      var currentOcclusalDirection = sleevePart.AxisOcclusal;
      if (sleeveConfiguration.AxisOcclusalSpecified) {
        currentOcclusalDirection = matrixOcclusalBoneHeightOffset.MultDirMatrix(sleeveConfiguration.AxisOcclusal.GetValueOrDefault());
      }

      var currentAsymmetricDirection = sleevePart.AxisMesial;
      if (sleeveConfiguration.AxisAsymmetricSpecified) {
        currentAsymmetricDirection = matrixOcclusalBoneHeightOffset.MultDirMatrix(sleeveConfiguration.AxisAsymmetric.GetValueOrDefault());
      }
      var defaultPointOfSleevePart = sleevePart.GetBoundingBoxO_XY(currentOcclusalDirection).Center;

      // Used only to measure the sleeve width across a second horizontal direction. The width is
      // the larger of the two extents.
      var directionMesialNormalized = currentAsymmetricDirection.Cross(currentOcclusalDirection);
      var width = Math.Max(sleevePart.EstimateHeight(currentAsymmetricDirection), sleevePart.EstimateHeight(directionMesialNormalized.GetNormalized()));
      var height = sleevePart.EstimateHeight(currentOcclusalDirection);
      var widthMesial = currentAsymmetricDirection.GetNormalized() * width;
      var heightOcclusal = currentOcclusalDirection.GetNormalized() * height;

      var origin = defaultPointOfSleevePart - (widthMesial.GetNormalized() * width * 0.5 + heightOcclusal.GetNormalized() * height * 0.5);

      // The height arrow sits 0.6 of the width to the side, beyond the side view's half-width
      // edge, and spans the sleeve's height.
      var offsetBoneLevel = width * 0.6;
      var endOfOcclusalMeasurementLine = defaultPointOfSleevePart + (widthMesial.GetNormalized() * offsetBoneLevel + heightOcclusal.GetNormalized() * height * 0.5);
      var startOfOcclusalMeasurementLine = defaultPointOfSleevePart + (widthMesial.GetNormalized() * offsetBoneLevel - heightOcclusal.GetNormalized() * height * 0.5);
      var midpointOfOcclusalMeasurementLine = startOfOcclusalMeasurementLine + (endOfOcclusalMeasurementLine - startOfOcclusalMeasurementLine) / 2.0;

      var directionCrownMeasuremengNormalized = currentAsymmetricDirection.GetNormalized() * width;
      // The top view's up axis is perpendicular to both configured axes. For lower-jaw teeth it is
      // negated, which flips that view vertically.
      var crownAxisOcclusal = currentAsymmetricDirection.GetNormalized().Cross(currentOcclusalDirection).GetNormalized() * width;
      if (implantPart.Tooth.IsLower.GetValueOrDefault(false)) {
        crownAxisOcclusal = crownAxisOcclusal * -1;
      }
      var innerDiameterBaseImageOrigin = defaultPointOfSleevePart - (directionCrownMeasuremengNormalized.GetNormalized() * width * 0.5 + crownAxisOcclusal.GetNormalized() * width * 0.5);

      // The inner-diameter arrow spans plus and minus half the official inner diameter around the
      // reference point (the box centre if absent). A missing diameter defaults to 1, giving plus
      // and minus 0.5.
      var endOfOccusalMeasurementLineCrown = ((sleeveConfiguration.ReferencePointInCurrentScene.GetValueOrDefault((defaultPointOfSleevePart)) -
          currentAsymmetricDirection.GetNormalized() * (double)sleeveConfiguration.OfficialInnerDiameter.GetValueOrDefault(1) * 0.5));
      var endOfOccusalRefEndPointCrown = ((sleeveConfiguration.ReferencePointInCurrentScene.GetValueOrDefault((defaultPointOfSleevePart)) +
          currentAsymmetricDirection.GetNormalized() * (double)sleeveConfiguration.OfficialInnerDiameter.GetValueOrDefault(1) * 0.5));
      var innerDiameterLabelPosition = sleeveConfiguration.ReferencePointInCurrentScene.GetValueOrDefault((defaultPointOfSleevePart)) +
          directionCrownMeasuremengNormalized.GetNormalized() * offsetBoneLevel;

      List<ViewerObject> visibleObjects = new List<ViewerObject>();
      visibleObjects.Add(sleevePart);

      Matrix4 screenMatrix;
      var helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
      var firstImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, origin, widthMesial, heightOcclusal, false);
      screenMatrix = helpingScene.ScreenMatrix;

      Matrix4 screenMatrixForReportImage;

      var firstImageScaleFactor = 1.0;
      // The top view's copies are created with shading off, so the callback disables their
      // lighting.
      helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White, false);
      var secondImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, innerDiameterBaseImageOrigin, directionCrownMeasuremengNormalized, crownAxisOcclusal, false);
      // The top view is matched to the side view's width, and the factor is kept to map top-view
      // coordinates.
      firstImageScaleFactor = firstImageToBeMerged.Width / (double)secondImageToBeMerged.Width;
      secondImageToBeMerged = secondImageToBeMerged.ResizeImage((int)(secondImageToBeMerged.Width * firstImageScaleFactor), (int)(secondImageToBeMerged.Height * firstImageScaleFactor));

      screenMatrixForReportImage = helpingScene.ScreenMatrix;

      int spaceBetweenImages = 70;

      System.Drawing.Image overallImage = new Bitmap(_offscreenImageWidthInPixel, _offscreenImageHeightInPixel); //empty image for sleeve measurements
      // The scale fits both stacked heights, plus two 70 px gaps and 50 px, into the canvas
      // height. For example, two 1000 px views on a 2400 px canvas give 2400 / 2190, about 1.096.
      var finalImageHeight = secondImageToBeMerged.Height + (double)spaceBetweenImages;
      var finalImageWidth = firstImageToBeMerged.Height + (double)spaceBetweenImages + 50.0;
      var scaleFactor = _offscreenImageHeightInPixel / (finalImageHeight + finalImageWidth);
      // The top-view mapping factor includes the common scale, because both views are resized by
      // it next.
      firstImageScaleFactor = firstImageScaleFactor * scaleFactor;

      //scale images to have same dpi
      using (var secondImageGraphics = Graphics.FromImage(secondImageToBeMerged)) {
        secondImageToBeMerged = secondImageToBeMerged.ResizeImage((int)(secondImageToBeMerged.Width * scaleFactor), (int)(secondImageToBeMerged.Height * scaleFactor));
      }
      using (var firstImageGraphics = Graphics.FromImage(firstImageToBeMerged)) {
        firstImageToBeMerged = firstImageToBeMerged.ResizeImage((int)(firstImageToBeMerged.Width * scaleFactor), (int)(firstImageToBeMerged.Height * scaleFactor));
      }

      int imagePaddingLeft = 0;
      // The side view starts below the top view and a 70 px gap. Side-view overlays add this value
      // to their y.
      var heightOffsetBetweenImages = secondImageToBeMerged.Height + spaceBetweenImages;

      using (Graphics offScreenGraphics = Graphics.FromImage(overallImage)) {
        offScreenGraphics.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, overallImage.Width, overallImage.Height);

        offScreenGraphics.DrawImage(secondImageToBeMerged, imagePaddingLeft, 0);
        offScreenGraphics.DrawImage(firstImageToBeMerged, imagePaddingLeft, heightOffsetBetweenImages);
      }
      ((Bitmap)overallImage).SetResolution((float)DPI, (float)DPI);

      var offScreenScaleFactor = (double)overallImage.Height / (double)ReportImageGeneratorHelper.sizeInPixel(_imageHeightForReportInMM, DPI);
      var arrowColor = System.Drawing.Color.FromArgb(_defaultLineColorMedia.A, _defaultLineColorMedia.R, _defaultLineColorMedia.G, _defaultLineColorMedia.B);

      Vec3 originStartPlatform;
      Vec3 originEndPlatform;
      // The top view sits at y = 0, so its arrow needs no vertical shift.
      originStartPlatform = screenMatrixForReportImage * endOfOccusalMeasurementLineCrown * firstImageScaleFactor;
      originEndPlatform = screenMatrixForReportImage * endOfOccusalRefEndPointCrown * firstImageScaleFactor;
      overallImage = ReportImageGeneratorHelper.AddArrowAtImageLocations(overallImage, originStartPlatform.x + imagePaddingLeft, originStartPlatform.y,
          originEndPlatform.x + imagePaddingLeft, originEndPlatform.y, arrowColor, _measurementArrowCapSize, offScreenScaleFactor * _measurementArrowLineThickness);

      originStartPlatform = screenMatrix * endOfOcclusalMeasurementLine * scaleFactor;
      originEndPlatform = screenMatrix * startOfOcclusalMeasurementLine * scaleFactor;
      overallImage = ReportImageGeneratorHelper.AddArrowAtImageLocations(overallImage, originStartPlatform.x + imagePaddingLeft, originStartPlatform.y + heightOffsetBetweenImages,
          originEndPlatform.x + imagePaddingLeft, originEndPlatform.y + heightOffsetBetweenImages, arrowColor, _measurementArrowCapSize, offScreenScaleFactor * _measurementArrowLineThickness);

      // Labels start 60 px right of their projected anchors.
      var additionalOffsetLabelX = imagePaddingLeft + 60;
      var textPosition = screenMatrixForReportImage * innerDiameterLabelPosition * firstImageScaleFactor;
      // Display strings come ready-made from the item and are not recomputed from the
      // configuration.
      var text = item.SleeveInnerDiameterForDisplay + " (Ø " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Inner"] + ")";
      overallImage = ReportImageGeneratorHelper.AddLabelAtImageLocation(overallImage, text, textPosition.x + additionalOffsetLabelX, textPosition.y, _fontSizeForTextLabels, _fontNameForImageTextLabels);

      textPosition = screenMatrix * midpointOfOcclusalMeasurementLine * scaleFactor;
      text = item.SleeveHeightForDisplay + " (" + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Image.SleeveHeight"] + ")";
      overallImage = ReportImageGeneratorHelper.AddLabelAtImageLocation(overallImage, text, textPosition.x + additionalOffsetLabelX, textPosition.y + heightOffsetBetweenImages, _fontSizeForTextLabels, _fontNameForImageTextLabels);

      return overallImage;
    }

    /// <summary>
    /// Builds the universal-sleeve image. A side view of sleeve and implant with two distance
    /// arrows sits beside a top view of the sleeve with an inner-diameter arrow. A third render of
    /// the implant alone serves only to size the top view. With invalid input it throws under a
    /// debugger and otherwise returns null.
    /// </summary>
    public System.Drawing.Image GetOverviewImageForUniversalSleeve(ToothPart implantPart, ToothPart sleevePart, SurgicalGuideProtocolInformationItem item) {
      if (implantPart == null || sleevePart == null || item == null || sleevePart.Tooth.SurgicalGuideConfiguration == null || sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve == null) {
        if (Debugger.IsAttached) {
          throw new Exception("Dear developer: Why are mandatory sleeve input information invalid?");
        }
        else {
          return null;
        }
      }

      var sleeveConfiguration = sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve; 

      //current implantdirection      
      var matrixOcclusalBoneHeightOffset = sleevePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").GetValueOrDefault(Matrix4.Identity) * sleevePart.MatrixToWorld;
      // The implant's axes are the fallback here, unlike the plain sleeve image, which falls back
      // to the sleeve's axes.
      var currentOcclusalDirection = implantPart.AxisOcclusal;
      if (sleeveConfiguration.AxisOcclusalSpecified) {
        currentOcclusalDirection = matrixOcclusalBoneHeightOffset.MultDirMatrix(sleeveConfiguration.AxisOcclusal.GetValueOrDefault());
      }

      var currentAsymmetricDirection = implantPart.AxisMesial;
      if (sleeveConfiguration.AxisAsymmetricSpecified) {
        currentAsymmetricDirection = matrixOcclusalBoneHeightOffset.MultDirMatrix(sleeveConfiguration.AxisAsymmetric.GetValueOrDefault());
      }
      var defaultPointOfSleevePart = sleevePart.GetBoundingBoxO_XY(currentOcclusalDirection).Center;

      // The view width covers the larger of the sleeve's horizontal extent and twice the implant's
      // larger box axis.
      var widthSleeveMeasurement = Math.Max(sleevePart.EstimateHeight(currentAsymmetricDirection), sleevePart.EstimateHeight(currentAsymmetricDirection.Cross(currentOcclusalDirection).GetNormalized()));
      var widthMesial = Math.Max(implantPart.BoundingBoxO.GetAxis(0).Length * 2.0, implantPart.BoundingBoxO.GetAxis(1).Length * 2.0);
      var width = Math.Max(widthSleeveMeasurement, widthMesial);

      // The sleeve's extent along the occlusal axis, used as the sleeve height for the arrows.
      var boneHeight = sleevePart.EstimateHeight(currentOcclusalDirection);
      var implantHeight = implantPart.EstimateHeight(currentOcclusalDirection);
      var widthMesialNormalized = currentAsymmetricDirection.GetNormalized() * width;
      // The side view's up vector has the length of the item's reference-to-apical distance, so
      // the frame height equals that measured distance.
      var directionForMeasurement = currentOcclusalDirection * item.SleeveReferenceToApicalImplantEnd;

      var origin = implantPart.GetCenter() - (
        widthMesialNormalized.GetNormalized() * width * 0.5 + 
        currentOcclusalDirection * implantHeight * 0.5
        );

      var offsetBoneLevel = width * 0.6;
      // The sleeve height arrow is mirrored to the left at -0.6 of the width and spans plus and
      // minus half the sleeve height around the sleeve centre.
      var endOfSleeveMeasurementLine = defaultPointOfSleevePart - (
        widthMesialNormalized.GetNormalized() * offsetBoneLevel -
        directionForMeasurement.GetNormalized() * boneHeight * 0.5
        );
      var startOfSleeveMeasurementLine = defaultPointOfSleevePart - (
        widthMesialNormalized.GetNormalized() * offsetBoneLevel + 
        directionForMeasurement.GetNormalized() * boneHeight * 0.5
        );

      var midpointForHeightMeasurement = startOfSleeveMeasurementLine + (endOfSleeveMeasurementLine - startOfSleeveMeasurementLine) / 2.0;

      // The second arrow runs on the right side from the sleeve's top to the implant's lower end,
      // at half the implant height below its centre.
      var startOfOcclusalMeasurementLineSleevePart = defaultPointOfSleevePart + (
        widthMesialNormalized.GetNormalized() * offsetBoneLevel +
        directionForMeasurement.GetNormalized() * boneHeight * 0.5
        );
      var endOfOcclusalMeasurementLineImplantPart = implantPart.GetCenter() + (
        widthMesialNormalized.GetNormalized() * offsetBoneLevel -
        directionForMeasurement.GetNormalized() * implantHeight * 0.5
        );

      // Top-view axes: right is occlusal crossed with asymmetric, and up is occlusal crossed with
      // that right axis, both scaled to the sleeve width.
      var directionSleeveMeasurementNormalized = currentOcclusalDirection.Cross(currentAsymmetricDirection).GetNormalized();
      var directionSleeveMeasurementCrownNormalized = directionSleeveMeasurementNormalized.GetNormalized() * widthSleeveMeasurement;
      var crownAxisOcclusal = currentOcclusalDirection.Cross(directionSleeveMeasurementNormalized).GetNormalized() * widthSleeveMeasurement;
      var innerDiameterBaseImageOrigin = defaultPointOfSleevePart - (
        directionSleeveMeasurementCrownNormalized.GetNormalized() * widthSleeveMeasurement * 0.5 +
        crownAxisOcclusal.GetNormalized() * widthSleeveMeasurement * 0.5
        );

      var endOfOccusalMeasurementLineCrown = ((sleeveConfiguration.ReferencePointInCurrentScene.GetValueOrDefault((defaultPointOfSleevePart)) -
          currentAsymmetricDirection.GetNormalized() * (double)sleeveConfiguration.OfficialInnerDiameter.GetValueOrDefault(1) * 0.5));
      var endOfOccusalRefEndPointCrown = ((sleeveConfiguration.ReferencePointInCurrentScene.GetValueOrDefault((defaultPointOfSleevePart)) +
          currentAsymmetricDirection.GetNormalized() * (double)sleeveConfiguration.OfficialInnerDiameter.GetValueOrDefault(1) * 0.5));
      // The label anchor lies 0.6 of the sleeve width below the reference point along the top
      // view's up axis.
      var referenceToApicalImplantEnd = ((sleeveConfiguration.ReferencePointInCurrentScene.GetValueOrDefault((defaultPointOfSleevePart)) -
          crownAxisOcclusal.GetNormalized() * widthSleeveMeasurement * 0.6));

      List<ViewerObject> visibleObjects = new List<ViewerObject>();
      visibleObjects.Add(sleevePart);
      visibleObjects.Add(implantPart);
      Matrix4 screenMatrix = Matrix4.Identity;
      var helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
      var firstImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, origin, widthMesialNormalized, directionForMeasurement, false);
      screenMatrix = helpingScene.ScreenMatrix;

      // The implant-only render uses the implant's own width, and its image width later sizes the
      // top view.
      visibleObjects.Remove(sleevePart);
      helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
      // The origin uses the previous direction only after normalizing it, so resizing the vector
      // on the next line does not change the origin.
      origin = implantPart.GetCenter() - (widthMesialNormalized.GetNormalized() * widthMesial * 0.5 + currentOcclusalDirection * implantHeight * 0.5);
      widthMesialNormalized = currentAsymmetricDirection.GetNormalized() * widthMesial;
      directionForMeasurement = currentOcclusalDirection * item.SleeveReferenceToApicalImplantEnd;
      var secondImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, origin, widthMesialNormalized, directionForMeasurement, false);

      visibleObjects.Remove(implantPart);
      visibleObjects.Add(sleevePart);
      var firstImageScaleFactor = 1.0;
      Matrix4 screenMatrixForReportImage = Matrix4.Identity;
      helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White, false);
      var thirdImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, innerDiameterBaseImageOrigin, directionSleeveMeasurementCrownNormalized, crownAxisOcclusal, false);
      // The top view is matched to the implant-only view's width. The factor is kept to map
      // top-view coordinates.
      firstImageScaleFactor = secondImageToBeMerged.Width / (double)thirdImageToBeMerged.Width;
      thirdImageToBeMerged = thirdImageToBeMerged.ResizeImage((int)(thirdImageToBeMerged.Width * firstImageScaleFactor), (int)(thirdImageToBeMerged.Height * firstImageScaleFactor));

      screenMatrixForReportImage = helpingScene.ScreenMatrix;

      int imagePaddingLeft = 0;

      int imagePaddingRight = 300;

      System.Drawing.Image overallImage = new Bitmap(_offscreenImageWidthInPixel, _offscreenImageHeightInPixel); //empty image for sleeve measurements
      // The same fit as the implant image, with a 300 px gap and no left padding. The combined
      // side and top view width must fit the canvas, otherwise both scale factors shrink by the
      // same ratio.
      var scaleFactor = overallImage.Height / (double)firstImageToBeMerged.Height;

      var requiredImageWidth = (int)(firstImageToBeMerged.Width * scaleFactor) + (int)(thirdImageToBeMerged.Width * scaleFactor) + (int)(2.0 * imagePaddingLeft) + imagePaddingRight;
      if (requiredImageWidth > overallImage.Width) {
        scaleFactor *= overallImage.Width / (double)requiredImageWidth;
        firstImageScaleFactor *= overallImage.Width / (double)requiredImageWidth;
      }

      //scale images to have same dpi
      using (var firstImageGraphics = Graphics.FromImage(firstImageToBeMerged)) {
        firstImageToBeMerged = firstImageToBeMerged.ResizeImage((int)(firstImageToBeMerged.Width * scaleFactor), (int)(overallImage.Height * scaleFactor));
      }
      using (var thirdImageGraphics = Graphics.FromImage(thirdImageToBeMerged)) {
        thirdImageToBeMerged = thirdImageToBeMerged.ResizeImage((int)(thirdImageToBeMerged.Width * scaleFactor), (int)(thirdImageToBeMerged.Height * scaleFactor));
      }

      // X position of the top view: the side view's scaled width plus the 300 px gap.
      var offset = firstImageToBeMerged.Width + imagePaddingLeft + imagePaddingRight;
      // Both views are drawn at the same y, which centres the side view vertically. For example, a
      // 2400 px canvas and a 2000 px view give 200.
      var heightOffsetBetweenImages = (int)((overallImage.Height - firstImageToBeMerged.Height) * 0.5);

      using (Graphics offScreenGraphics = Graphics.FromImage(overallImage)) {
        offScreenGraphics.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, overallImage.Width, overallImage.Height);

        offScreenGraphics.DrawImage(firstImageToBeMerged, imagePaddingLeft, heightOffsetBetweenImages);
        offScreenGraphics.DrawImage(thirdImageToBeMerged, offset, heightOffsetBetweenImages);
      }
      ((Bitmap)overallImage).SetResolution((float)DPI, (float)DPI);

      var offScreenScaleFactor = (double)overallImage.Height / (double)ReportImageGeneratorHelper.sizeInPixel(_imageHeightForReportInMM, DPI);
      // Both side-view arrows use the side view's matrix and scale, shifted down by the centring
      // offset.
      var originSleeveMeasurement = screenMatrix * endOfSleeveMeasurementLine * scaleFactor;
      var originImplantMeasurement = screenMatrix * startOfSleeveMeasurementLine * scaleFactor;
      var arrowColor = System.Drawing.Color.FromArgb(_defaultLineColorMedia.A, _defaultLineColorMedia.R, _defaultLineColorMedia.G, _defaultLineColorMedia.B);
      overallImage = ReportImageGeneratorHelper.AddArrowAtImageLocations(overallImage, originSleeveMeasurement.x + imagePaddingLeft, originSleeveMeasurement.y + heightOffsetBetweenImages, originImplantMeasurement.x + imagePaddingLeft, originImplantMeasurement.y + heightOffsetBetweenImages, arrowColor, _measurementArrowCapSize, offScreenScaleFactor * _measurementArrowLineThickness);

      originSleeveMeasurement = screenMatrix * startOfOcclusalMeasurementLineSleevePart * scaleFactor;
      originImplantMeasurement = screenMatrix * endOfOcclusalMeasurementLineImplantPart * scaleFactor;
      overallImage = ReportImageGeneratorHelper.AddArrowAtImageLocations(overallImage, originSleeveMeasurement.x + imagePaddingLeft, originSleeveMeasurement.y + heightOffsetBetweenImages, originImplantMeasurement.x + imagePaddingLeft, originImplantMeasurement.y + heightOffsetBetweenImages, arrowColor, _measurementArrowCapSize, offScreenScaleFactor * _measurementArrowLineThickness);

      // The inner-diameter arrow uses the top view's matrix and factor, shifted by the top view's
      // x offset.
      var originStartPlatformCrownOriginalSize = screenMatrixForReportImage * endOfOccusalMeasurementLineCrown * firstImageScaleFactor;
      var originEndPlatformCrownOriginalSize = screenMatrixForReportImage * endOfOccusalRefEndPointCrown * firstImageScaleFactor;
      overallImage = ReportImageGeneratorHelper.AddArrowAtImageLocations(overallImage, originStartPlatformCrownOriginalSize.x + offset, originStartPlatformCrownOriginalSize.y + heightOffsetBetweenImages,
          originEndPlatformCrownOriginalSize.x + offset, originEndPlatformCrownOriginalSize.y + heightOffsetBetweenImages, arrowColor,
         _measurementArrowCapSize, offScreenScaleFactor * _measurementArrowLineThickness);

      var textPosition = screenMatrix * midpointForHeightMeasurement * scaleFactor;
      var additionalOffsetLabelX = 60;
      var additionalOffsetLabelY = 30; //Label above the arrowheads

      var textHeightSleeve = item.SleeveHeightForDisplay + Environment.NewLine + "(" + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Image.SleeveHeight"] + ")";
      // The two-line sleeve height label is centred 180 px left of the arrow's midpoint.
      overallImage = ReportImageGeneratorHelper.AddLabelAtImageLocation(overallImage, textHeightSleeve, textPosition.x + imagePaddingLeft - 3 * additionalOffsetLabelX, textPosition.y + heightOffsetBetweenImages, _fontSizeForTextLabels, _fontNameForImageTextLabels, ReportImageGeneratorHelper.TextLabelOrientation.Horizontal, ReportImageGeneratorHelper.TextLabelAlignment.Center, lineGap: 5);

      textPosition = screenMatrix * endOfOcclusalMeasurementLineImplantPart * scaleFactor;
      // The distance is rounded to two decimals and formatted with the current culture. This label
      // is raised 200 px above the lower arrow end.
      var textHeightImplant = Math.Round(item.SleeveReferenceToApicalImplantEnd, 2).ToString() + " mm" + Environment.NewLine + "(" + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveReferencePointToApicalImplantEnd.Description"] + ")";
      overallImage = ReportImageGeneratorHelper.AddLabelAtImageLocation(overallImage, textHeightImplant, textPosition.x + imagePaddingLeft + additionalOffsetLabelX, textPosition.y + heightOffsetBetweenImages - 200, _fontSizeForTextLabels, _fontNameForImageTextLabels, ReportImageGeneratorHelper.TextLabelOrientation.Horizontal, ReportImageGeneratorHelper.TextLabelAlignment.Left, lineGap: 5);

      textPosition = screenMatrixForReportImage * referenceToApicalImplantEnd * firstImageScaleFactor;
      // The inner-diameter label is centred on the top-view anchor and moved 30 px along y.
      overallImage = ReportImageGeneratorHelper.AddLabelAtImageLocation(overallImage, item.SleeveInnerDiameterForDisplay + " (Ø " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Inner"] + ")", textPosition.x + offset, textPosition.y + heightOffsetBetweenImages + additionalOffsetLabelY, _fontSizeForTextLabels, _fontNameForImageTextLabels, ReportImageGeneratorHelper.TextLabelOrientation.Horizontal, ReportImageGeneratorHelper.TextLabelAlignment.Center, lineGap: 5);

      return overallImage;
    }


    /// <summary>
    /// Renders the protocol step directly in the sleeve's own scene, recolouring the real drill,
    /// drill stop and sleeve and turning that scene's background white. It writes three line
    /// heights into stepInfoItem. The tooth needs a sleeve configuration, a sleeve, an implant and
    /// at least one drill part, because none of these is null-checked.
    /// </summary>
    public System.Drawing.Image GetOverviewImageForProtocolStep(Tooth tooth,
        DrillProtocolStepInformationItem stepInfoItem) {
      var configuration = tooth.SurgicalGuideConfiguration.Sleeve;

      var sleeve = tooth[ToothPartType.SURGICALGUIDE_SLEEVE];
      var implant = tooth[ToothPartType.PLANNING_IMPLANT];
      // The first present part among the protocol-step mesh, the lateral fixation drill and the
      // lateral fixation pin. If none exists, the colour assignment below fails.
      var mainDrill = (ViewerObject)tooth[ToothPartType.PROTOCOLSTEPMESH] ?? (ViewerObject)tooth[ToothPartType.LATERALFIXATIONDRILL] ?? (ViewerObject)tooth[ToothPartType.LATERALFIXATIONPIN];
      var drillStop = tooth[ToothPartType.DRILL_STOP_CONSTRUCTION];
      var matrixOcclusalBoneHeightOffset = implant.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").GetValueOrDefault(Matrix4.Identity) * implant.MatrixToWorld;
      var implantConfiguration = implant.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig;

      // Configured axes default to the z axis when they are absent.
      var directionSleeveHeight = configuration.AxisOcclusalInCurrentScene.GetValueOrDefault(Vec3.AxisZ);
      var directionSleeveAsymmetric = configuration.AxisAsymmetricInCurrentScene.GetValueOrDefault(Vec3.AxisZ);

      mainDrill.ColorDiffuse = DentalData.Config.ColorParams.GetColor("SurgicalGuideReport.GeneralDrillColorForProtocoStep");
      if (drillStop != null) {
        drillStop.ColorDiffuse = DentalData.Config.ColorParams.GetColor("SurgicalGuideReport.GeneralDrillHandleColorForProtocoStep");
      }
      ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(sleeve, configuration.SleeveReferenceColor);

      //get translated origin of protocol part
      var defaultPointOfSleevePart = sleeve.GetBoundingBoxO_XY(directionSleeveHeight).Center;
      // The fixed 225 by 138 proportions set the frame's aspect ratio. With a fixed height of 45,
      // the width is 138 / 225 * 45 = 27.6, and the frame is centred on the sleeve.
      var width = 225;
      var height = 138;
      var maxToothpartlength = 45.0;
      var widthMesial = (double)height / width * maxToothpartlength;
      var widthMesialNormalized = directionSleeveHeight.GetNormalized().Cross(directionSleeveAsymmetric.GetNormalized()) * widthMesial;


      var endDrillVertical = directionSleeveHeight.GetNormalized() * maxToothpartlength;

      var origin = defaultPointOfSleevePart - (widthMesialNormalized.GetNormalized() * widthMesial * 0.5 + endDrillVertical.GetNormalized() * maxToothpartlength * 0.5);

      var scene = sleeve.Scene;
      scene.BackColor = System.Drawing.Color.White;
      var offscreenImage = GenerateOffscreenImage(scene, _offscreenImageHeightInMM, DPI, origin, widthMesialNormalized, endDrillVertical, false);

      // The sleeve's top lies at half its estimated height along the axis from its location. The
      // implant's lower end lies at half the implant height in the opposite direction.
      var originPointForMeasurementLine = sleeve.Location + directionSleeveHeight * sleeve.EstimateHeight(directionSleeveHeight) * 0.5;
      var offsetOfImplantForMeasurementLine = directionSleeveHeight * implant.EstimateHeight(directionSleeveHeight) * 0.5;
      // Bone reference built as in the implant image: the selected axis scaled by the bone offset
      // and mapped by the composed matrix.
      var boneReferenceOnImplantCenterLine = matrixOcclusalBoneHeightOffset * (implantConfiguration.SelectedAxisOcclusal * implantConfiguration.SelectedBoneHeightOffset.GetValueOrDefault());

      var occulusalImplantPointForProtocolStepImage = implant.Location - (offsetOfImplantForMeasurementLine);


      // The ratio is computed in floating point, so no remainder is lost before scaling.
      var implantTopPointForProtocolStepImage = scene.ScreenMatrix * boneReferenceOnImplantCenterLine * (_offscreenImageWidthInPixel / (double)offscreenImage.Height);
      var sleevePointForProtocolStepImageScreenMatrix = scene.ScreenMatrix * originPointForMeasurementLine * (_offscreenImageWidthInPixel / (double)offscreenImage.Height);
      var implantPointForProtocolStepImage = scene.ScreenMatrix * occulusalImplantPointForProtocolStepImage * (_offscreenImageWidthInPixel / (double)offscreenImage.Height);

      var upLift = 0.5;

      // Heights are converted to the 225 unit scale and lowered by 0.5. For example, a rendered
      // height of 2000 and a y of 1000 give 225 / 2000 * 1000 - 0.5 = 112.0.
      var scaleFactorForMillimeter = width / (double)(offscreenImage.Height);
      stepInfoItem.SleeveTopLineHeight = scaleFactorForMillimeter * sleevePointForProtocolStepImageScreenMatrix.y - upLift;
      stepInfoItem.ImplantTopLineHeight = scaleFactorForMillimeter * implantTopPointForProtocolStepImage.y - upLift;
      stepInfoItem.ImplantBottomLineHeight = scaleFactorForMillimeter * implantPointForProtocolStepImage.y - upLift;

      return offscreenImage;

    }

    /// <summary>
    /// Places the same platform view above the same side view as the implant measurement image,
    /// with a 70 px gap and no annotations. The canvas is sized to the content rather than to the
    /// off-screen size.
    /// </summary>
    public System.Drawing.Image GetImplantOverviewImageForDrillProtocol(ToothPart implantPart) {
      if (implantPart == null || implantPart.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig == null) {
        if (Debugger.IsAttached) {
          throw new Exception("Dear developer: Why are mandatory implant input information invalid?");
        }
        else {
          return null;
        }
      }
      var implantConfiguration = implantPart.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig;

      var directionNormalized = implantPart.AxisOcclusal.GetNormalized();
      var directionMesialNormalized = implantPart.AxisMesial.GetNormalized();
      var width = Math.Max(implantPart.GetBoundingBoxO_XY(directionNormalized).GetAxis(0).Length * 2.0, implantPart.GetBoundingBoxO_XY(directionNormalized).GetAxis(1).Length * 2.0);
      var widthMesial = directionMesialNormalized * width;
      var height = implantPart.EstimateHeight(directionNormalized);
      var boneHeight = 0.0;
      if (implantConfiguration.SelectedBoneHeightOffset.GetValueOrDefault(0) > implantConfiguration.SelectedReferenceHeightOffset) {
        boneHeight = Math.Abs(implantConfiguration.SelectedBoneHeightOffset.GetValueOrDefault(0) - implantConfiguration.SelectedReferenceHeightOffset);
      }
      var heightOcclusal = directionNormalized * (1.05 * height + boneHeight);
      var origin = implantPart.GetBoundingBoxO_XY(directionNormalized).Center - (widthMesial.GetNormalized() * width * 0.5 + directionNormalized * height * 0.5);

      var directionPlatformNormalized = implantPart.AxisOcclusal.Cross(implantPart.AxisMesial).GetNormalized() * width * 1.05;
      var originPlatform = implantPart.GetBoundingBoxO_XY(directionNormalized).Center - (widthMesial * 0.5 + directionPlatformNormalized * 0.5);


      List<ViewerObject> visibleObjects = new List<ViewerObject>();
      visibleObjects.Add(implantPart);

      var helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
      var firstImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, origin, widthMesial, heightOcclusal, false);

      var firstImageScaleFactor = 1.0;

      helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
      var secondImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, originPlatform, widthMesial, directionPlatformNormalized, false);
      firstImageScaleFactor = firstImageToBeMerged.Width / (double)secondImageToBeMerged.Width;
      secondImageToBeMerged = secondImageToBeMerged.ResizeImage((int)(secondImageToBeMerged.Width * firstImageScaleFactor), (int)(secondImageToBeMerged.Height * firstImageScaleFactor));

      int spaceBetweenImages = 70;
      var finalImageHeight = secondImageToBeMerged.Height + (double)spaceBetweenImages;
      var finalImageWidth = firstImageToBeMerged.Height + (double)spaceBetweenImages + 50.0;
      // The same stacking fit as the sleeve image: both heights plus gaps and 50 px are scaled to
      // the off-screen canvas height.
      var scaleFactor = _offscreenImageHeightInPixel / (finalImageHeight + finalImageWidth);

      //scale images to have same dpi
      using (var secondImageGraphics = Graphics.FromImage(secondImageToBeMerged)) {
        secondImageToBeMerged = secondImageToBeMerged.ResizeImage((int)(secondImageToBeMerged.Width * scaleFactor), (int)(secondImageToBeMerged.Height * scaleFactor));
      }
      using (var firstImageGraphics = Graphics.FromImage(firstImageToBeMerged)) {
        firstImageToBeMerged = firstImageToBeMerged.ResizeImage((int)(firstImageToBeMerged.Width * scaleFactor), (int)(firstImageToBeMerged.Height * scaleFactor));
      }

      int imagePaddingLeft = 0;
      var heightOffsetBetweenImages = secondImageToBeMerged.Height + spaceBetweenImages;
      // The canvas is as wide as the wider scaled view and as tall as both views plus the gap, so
      // nothing is clipped.
      var overallImageWidth = (secondImageToBeMerged.Width > firstImageToBeMerged.Width ? secondImageToBeMerged.Width : firstImageToBeMerged.Width) + imagePaddingLeft;
      var overallImageHeight = spaceBetweenImages + secondImageToBeMerged.Height + firstImageToBeMerged.Height;
      var overallImageToBeMerged = new Bitmap(overallImageWidth, overallImageHeight);

      using (Graphics offScreenGraphics = Graphics.FromImage(overallImageToBeMerged)) {
        offScreenGraphics.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, overallImageToBeMerged.Width, overallImageToBeMerged.Height);
        offScreenGraphics.DrawImage(secondImageToBeMerged, imagePaddingLeft, 0);
        offScreenGraphics.DrawImage(firstImageToBeMerged, imagePaddingLeft, heightOffsetBetweenImages);

      }
      overallImageToBeMerged.SetResolution((float)DPI, (float)DPI);

      return overallImageToBeMerged;
    }

    /// <summary>
    /// The sleeve counterpart of the drill-protocol image: a top view above a side view built as in
    /// GetOverviewImageForSleeve, with no arrows or labels.
    /// </summary>
    public System.Drawing.Image GetSleeveOverviewImageForDrillProtocol(ToothPart implantPart, ToothPart sleevePart) {
      if (implantPart == null || sleevePart == null || sleevePart.Tooth.SurgicalGuideConfiguration == null || sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve == null) {
        if (Debugger.IsAttached) {
          throw new Exception("Dear developer: Why are mandatory sleeve input information invalid?");
        }
        else {
          return null;
        }
      }

      var sleeveConfiguration = sleevePart.Tooth.SurgicalGuideConfiguration.Sleeve;
      var matrixOcclusalBoneHeightOffset = sleevePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").GetValueOrDefault(Matrix4.Identity) * sleevePart.MatrixToWorld;

      //consider matrices in case toothnumber has changed (move design)
      var currentOcclusalDirection = sleevePart.AxisOcclusal;
      if (sleeveConfiguration.AxisOcclusalSpecified) {
        currentOcclusalDirection = matrixOcclusalBoneHeightOffset.MultDirMatrix(sleeveConfiguration.AxisOcclusal.GetValueOrDefault());
      }

      var currentAsymmetricDirection = sleevePart.AxisMesial;
      if (sleeveConfiguration.AxisAsymmetricSpecified) {
        currentAsymmetricDirection = matrixOcclusalBoneHeightOffset.MultDirMatrix(sleeveConfiguration.AxisAsymmetric.GetValueOrDefault());
      }
      var defaultPointOfSleevePart = sleevePart.GetBoundingBoxO_XY(currentOcclusalDirection).Center;


      var directionMesialNormalized = currentAsymmetricDirection.Cross(currentOcclusalDirection);
      var width = Math.Max(sleevePart.EstimateHeight(currentAsymmetricDirection), sleevePart.EstimateHeight(directionMesialNormalized.GetNormalized()));
      var height = sleevePart.EstimateHeight(currentOcclusalDirection);
      var widthMesial = currentAsymmetricDirection.GetNormalized() * width;
      var heightOcclusal = currentOcclusalDirection.GetNormalized() * height;

      var origin = defaultPointOfSleevePart - (widthMesial.GetNormalized() * width * 0.5 + heightOcclusal.GetNormalized() * height * 0.5);

      var directionCrownMeasuremengNormalized = currentAsymmetricDirection.GetNormalized() * width;
      var crownAxisOcclusal = currentAsymmetricDirection.GetNormalized().Cross(currentOcclusalDirection).GetNormalized() * width;
      if (implantPart.Tooth.IsLower.GetValueOrDefault(false)) {
        crownAxisOcclusal = crownAxisOcclusal * -1;
      }
      var innerDiameterBaseImageOrigin = defaultPointOfSleevePart - (directionCrownMeasuremengNormalized.GetNormalized() * width * 0.5 + crownAxisOcclusal.GetNormalized() * width * 0.5);

      List<ViewerObject> visibleObjects = new List<ViewerObject>();
      visibleObjects.Add(sleevePart);

      var helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White);
      var firstImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, origin, widthMesial, heightOcclusal, false);

      // The top view is rendered without shading, as in the sleeve measurement image.
      helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportOverviewImages, System.Drawing.Color.White, false);
      var firstImageScaleFactor = 1.0;
      var secondImageToBeMerged = GenerateOffscreenImage(helpingScene, _offscreenImageHeightInMM, DPI, innerDiameterBaseImageOrigin, directionCrownMeasuremengNormalized, crownAxisOcclusal, false);
      firstImageScaleFactor = firstImageToBeMerged.Width / (double)secondImageToBeMerged.Width;
      secondImageToBeMerged = secondImageToBeMerged.ResizeImage((int)(secondImageToBeMerged.Width * firstImageScaleFactor), (int)(secondImageToBeMerged.Height * firstImageScaleFactor));

      int spaceBetweenImages = 70;
      var finalImageHeight = secondImageToBeMerged.Height + (double)spaceBetweenImages;
      var finalImageWidth = firstImageToBeMerged.Height + (double)spaceBetweenImages + 50.0;
      var scaleFactor = _offscreenImageHeightInPixel / (finalImageHeight + finalImageWidth);

      //scale images to have same dpi
      using (var secondImageGraphics = Graphics.FromImage(secondImageToBeMerged)) {
        secondImageToBeMerged = secondImageToBeMerged.ResizeImage((int)(secondImageToBeMerged.Width * scaleFactor), (int)(secondImageToBeMerged.Height * scaleFactor));
      }
      using (var firstImageGraphics = Graphics.FromImage(firstImageToBeMerged)) {
        firstImageToBeMerged = firstImageToBeMerged.ResizeImage((int)(firstImageToBeMerged.Width * scaleFactor), (int)(firstImageToBeMerged.Height * scaleFactor));
      }

      int imagePaddingLeft = 0;
      var heightOffsetBetweenImages = secondImageToBeMerged.Height + spaceBetweenImages;
      var overallImageWidth = (secondImageToBeMerged.Width > firstImageToBeMerged.Width ? secondImageToBeMerged.Width : firstImageToBeMerged.Width) + imagePaddingLeft;
      var overallImageHeight = spaceBetweenImages + secondImageToBeMerged.Height + firstImageToBeMerged.Height;

      var overallImage = new Bitmap(overallImageWidth, overallImageHeight); //empty image for sleeve measurements

      using (Graphics offScreenGraphics = Graphics.FromImage(overallImage)) {
        offScreenGraphics.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, overallImage.Width, overallImage.Height);

        offScreenGraphics.DrawImage(secondImageToBeMerged, imagePaddingLeft, 0);
        offScreenGraphics.DrawImage(firstImageToBeMerged, imagePaddingLeft, heightOffsetBetweenImages);
      }
      overallImage.SetResolution((float)DPI, (float)DPI);
      return overallImage;
    }

    /// <summary>
    ///   Generates an offscreen rendered image having customized dpi by giving the physical height in mm
    /// </summary>
    /// <param name="scene"></param>
    /// <param name="imageHeightInMm"></param>
    /// <param name="dpi"></param>
    /// <param name="bottomLeft"></param>
    /// <param name="right"></param>
    /// <param name="up"></param>
    /// <returns></returns>
    private System.Drawing.Image GenerateOffscreenImage(Scene scene, double imageHeightInMm, double dpi, Vec3 bottomLeft, Vec3 right, Vec3 up, bool restoreProjectionSettingsAndMatrices = true) {
      if (dpi <= 0 || imageHeightInMm <= 0) {
        return null;
      }
      var imageHeight = ReportImageGeneratorHelper.sizeInPixel(imageHeightInMm, dpi);
      var imageWidth = Math.Max(1, (int)((right.Length / up.Length) * imageHeight));

      if (scene.IsInitialized) {
        // The scene is drawn once more before it is captured to an image.
        scene.EnforceDrawNow(true, false, true);
        var offscreenImage = scene.DrawToImage(bottomLeft, right, up, imageWidth, restoreProjectionSettingsAndMatrices);

        if (offscreenImage == null) {
          throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered image is null");
        }
        return offscreenImage;
      }
      return null;
    }


    /// <summary>
    /// Adds a double-headed arrow between start and end, both shifted by arrowoffset, plus an
    /// optional text object, as objects in the given scene. Both use the printing line colour. The
    /// scale factor multiplies the body proportions: 1 gives 0.03 and 0.3, and 2 gives 0.06 and
    /// 0.6.
    /// </summary>
    private void AddArrowMeasurements(Scene scene, Vec3 centerOfMeasuringObject, Vec3 start, Vec3 end, Vec3 arrowoffset, string text, Vec3 textoffset, double textAlignment, double arrowBodyToHeadScaleFactor) {
      // The colour resource is read again on each call with the same black fallback, instead of
      // using the cached field.
      var colorTheme = System.Windows.Application.Current.MainWindow.TryFindResource("LineColorForPrinting") is System.Windows.Media.Color col ? col : Colors.Black;
      var drawColorForPrinting = System.Drawing.Color.FromArgb(colorTheme.A, colorTheme.R, colorTheme.G, colorTheme.B);

      var measuringLine = new DentalBaseDotNet.LineSegment(start + arrowoffset, end + arrowoffset);
      var arrow = new DentalBaseDotNet.ArrowObject(scene, measuringLine);
      arrow.Bidirectional = true;
      arrow.SerializationDisabled = true;
      arrow.IsAddedToViewer = true;
      arrow.Wireframe = false;
      arrow.Lighting = false;
      arrow.ColorDiffuse = drawColorForPrinting;
      arrow.BodyRadiusToLengthRatio = 0.03 * arrowBodyToHeadScaleFactor;
      arrow.HeadRadiusToBodyRadiusRatio = 2.5;
      arrow.BodyHeadLengthRatio = 0.3 * arrowBodyToHeadScaleFactor;

      // An empty or null text adds only the arrow.
      if (!string.IsNullOrEmpty(text)) {
        var measurementText = new DentalBaseDotNet.TextObject(scene, text, fontRelativeScaling: 1.0);
        measurementText.Location = centerOfMeasuringObject + textoffset;
        measurementText.ColorDiffuse = drawColorForPrinting;
        measurementText.FontSize = 0.85;
        measurementText.IsAddedToViewer = true;
        measurementText.VerticalAlignment = textAlignment;
      }

    }

    /// <summary>
    /// Creates a scene on the UI thread that shares the parent's viewer, and adds copies of every
    /// mesh ToothPart in visibleObjects. Other objects are skipped. Only an initialized scene gets
    /// the background, is tracked for disposal and is returned. Otherwise, and for a null parent,
    /// the result is null.
    /// </summary>
    private Scene GetHelpingScene(Scene parentScene, List<ViewerObject> visibleObjects, ViewerObjectDelegate vobjCallback, System.Drawing.Color backgroundColor, bool withShading = true) {
      if (parentScene != null) {
        var helpingScene = _uIThreadCaller.CallInUIThread(() => {
          var newScene = new Scene();
          newScene.ViewerSharingParent = parentScene;
          newScene.Initialize();
          return newScene;
        });

        foreach (var vobj in visibleObjects) {
          if (vobj is ToothPart && vobj.IsMeshObject) {
            var originalToothpart = (vobj as ToothPart);
            ToothPart vobjCopyAsToothpart = null;
            // Implants are copied through the planning helper with the original's tooth number.
            // They get the original's matrix, opacity and a visualization update, but the property
            // callback is not run for them.
            if (vobj is PlanningImplant) {
              var temp_vobj = (vobj as PlanningImplant);
              vobjCopyAsToothpart = ImplantPlanningHelper.CreateSecondaryPlanningImplantWithDummyTooth(temp_vobj, helpingScene, temp_vobj.ToothNumber);
              // SetSharedMesh is called on the original with the copy as its argument, linking the
              // copy to the original's mesh.
              temp_vobj.SetSharedMesh(vobjCopyAsToothpart);
              vobjCopyAsToothpart.MatrixToWorld = vobj.MatrixToWorld;
              vobjCopyAsToothpart.Opacity = vobj.Opacity;
              vobjCopyAsToothpart.IsAddedToViewer = true;
              (vobjCopyAsToothpart as PlanningImplant).UpdateVisualization();

            }
            else {
              // Other parts become a new ToothPart of the same type in the helper scene, taking
              // the original's matrix, render material and opacity before the callback restyles
              // them.
              vobjCopyAsToothpart = new ToothPart(originalToothpart.PartType, helpingScene);
              (vobj as ToothPart).SetSharedMesh(vobjCopyAsToothpart);
              vobjCopyAsToothpart.MatrixToWorld = vobj.MatrixToWorld;
              vobjCopyAsToothpart.RenderMaterial = vobj.RenderMaterial;
              vobjCopyAsToothpart.Opacity = vobj.Opacity;
              vobjCopyAsToothpart.IsAddedToViewer = true;
              if (vobjCallback != null) {
                vobjCallback(vobjCopyAsToothpart, vobj, withShading);
              }
            }
          }
        }
        if (helpingScene.IsInitialized) {
          helpingScene.BackColor = backgroundColor;
          this._activeScenes.Add(helpingScene);

          return helpingScene;
        }
      }
      return null;
    }

    /// <summary>
    /// Disposes every tracked helper scene and empties the list. The creator stays usable
    /// afterwards.
    /// </summary>
    public void Clear() {
      foreach (var scene in _activeScenes) {
        scene.Dispose();
      }
      _activeScenes.Clear();
    }
    /// <summary>
    /// After Clear, the list is set to null, so any later call that creates a helper scene throws a
    /// NullReferenceException.
    /// </summary>
    public void Dispose() {
      Clear();
      _activeScenes = null;
    }


    /// <summary>
    /// Styles a copied part for report images. Implants are left untouched. Other parts become
    /// fully opaque, lose their render effect and are lit only with shading. Sleeves get the metal
    /// effect in their configured colour, which requires the original's tooth to have a sleeve
    /// configuration.
    /// </summary>
    public void SetViewerObjectPropertiesForReportOverviewImages(ViewerObject vobj, ViewerObject originalObject, bool withShading = true) {
      if (vobj is PlanningImplant) {
        return;
      }
      if (vobj is ToothPart) {
        var toothpart = ((vobj as ToothPart));
        toothpart.Opacity = 1.0;
        toothpart.SetRenderEffect(null);
        toothpart.Lighting = withShading;

        if (toothpart.PartType == ToothPartType.SURGICALGUIDE_SLEEVE) {
          ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(toothpart, (originalObject as ToothPart).Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor);
        }
        if (toothpart.PartType == ToothPartType.SURGICALGUIDE_SLEEVE || toothpart.PartType == ToothPartType.FIXATION_SLEEVE) {
          // Sleeves and fixation sleeves are hidden when they have no file name or when the name
          // contains "_hole".
          if (String.IsNullOrEmpty(toothpart.FileName) || toothpart.FileName.Contains("_hole")) {
            toothpart.Visible = false;
          }
        }
      }
    }
  }
}
