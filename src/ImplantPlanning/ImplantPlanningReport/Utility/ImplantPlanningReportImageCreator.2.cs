/*
 * Renders the bitmaps for an implant-planning report: cross-sectional slices around implants and
 * anchor pins, single overview shots, and X-ray panoramas with or without implant overlays. Each
 * public image method first picks which jaw objects to show. GetHelpingScene then builds an
 * offscreen scene that shares the parent scene's viewer, copies those objects into it and lets a
 * styling callback recolour each copy. The method then derives a viewing window as a bottom-left
 * corner plus right and up vectors, and renders it through GenerateCrossSectionReportImage, its
 * scale-bar twin, or the panorama path. Every helper scene stays in _activeScenes until Clear or
 * Dispose frees it.
 */
using DentalBaseDotNet;
using DentalConfig.MathUtils;
using DentalData;
using DentalData.ImplantPlanning;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Drawing.Color;
using Image = System.Drawing.Image;
using LineSegment = DentalBaseDotNet.LineSegment;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility
{
    /// <summary>
    /// Owns every helper scene its image methods create, and they stay alive until Clear or
    /// Dispose. DPI, STEP_SIZE, the panorama width and the panorama threshold are shared by all
    /// calls on one instance.
    /// </summary>
    public class ImplantPlanningReportImageCreator : IDisposable
    {
        /// <summary>
        /// Width of intersection outlines. GetHelpingScene converts it with sizeInPixel at DPI into
        /// the LineThickness of copied objects, and raises a result of 0 to 1 pixel.
        /// </summary>
        private const float INTERSECTION_LINE_WIDTH = 0.3f;
        /// <summary>
        /// Tags for the two slice series built by GetCrossSectionImagesForImplant and
        /// GetCrossSectionImagesForAnchorPin. Each tag is handed to
        /// GetCrossSectionReportImagesOneDirection as its direction argument.
        /// </summary>
        private const int IN_TANGENT_DIRECTION = 1;
        private const int AGAINST_TANGENT_DIRECTION = -1;
        /// <summary>
        /// Set once by the constructor from the jaw's current X-ray threshold, or to −100 when the
        /// jaw has no DICOM settings. Both panorama methods pass it on as the X-ray black level.
        /// </summary>
        private float PANORAMA_IMAGE_THRESHOLD;
        private const int XRAY_PANORAMA_REPORT_IMAGE_DPI = 300;
        /// <summary>
        /// Resolution used for every render, legend and label in this class. The 30 passed as image
        /// width is turned into a pixel width with it.
        /// </summary>
        private const double DPI = 300.0;

        /// <summary>
        /// Cap on the vertical pixel count, passed to every DrawToImage call.
        /// </summary>
        private const int MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION = 16384;

        public Jaw Jaw { get; private set; }

        public Scene ParentScene { get; private set; }

        /// <summary>
        /// Returns a new list on each read, so callers cannot add or remove entries in
        /// _activeScenes. The Scene objects in it are the same ones Clear disposes.
        /// </summary>
        public List<Scene> ActiveScenes => _activeScenes.ToList();

        /// <summary>
        /// Read from the application settings once, when the instance is built. It is the spacing
        /// between neighbouring slices in GetCrossSectionReportImagesOneDirection, so a later
        /// settings change only reaches new instances.
        /// </summary>
        private double STEP_SIZE = ApplicationSettingsProviderImplantPlanning.Instance.StepSizeInReportCrosssectionalImages;

        /// <summary>
        /// Panorama width in millimetres. The overload of GetXRayPanoramaImageWithoutImplants
        /// overwrites it, and the new value stays for every later panorama from this instance,
        /// including GetXRayPanoramaImageWithImplants.
        /// </summary>
        private int XRAY_PANORAMA_REPORT_IMAGE_HORIZONTAL_WIDTH = 190;

        /// <summary>
        /// Every scene that GetHelpingScene returns is appended here. Clear disposes and empties
        /// the list, and Dispose sets it to null, after which no further helper scene can be
        /// recorded.
        /// </summary>
        private List<Scene> _activeScenes = new List<Scene>();

        /// <summary>
        /// Styling hook that GetHelpingScene calls once per copied object. vobj is the copy in the
        /// helper scene and originalObject its source. toothNumber is the focused tooth number or
        /// anchor-pin index, and the flag tells whether the page is about an anchor pin.
        /// </summary>
        public delegate void ViewerObjectDelegate(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPinPage);

        /// <summary>
        /// Keeps the jaw and the scene whose viewer every helper scene shares. The threshold is
        /// captured now, so a later change to the jaw's X-ray threshold does not reach this
        /// instance.
        /// </summary>
        public ImplantPlanningReportImageCreator(Jaw jaw, Scene scene)
        {
            Jaw = jaw;
            ParentScene = scene;
            if (jaw.DicomDataSettings != null)
            {
                PANORAMA_IMAGE_THRESHOLD = (float)jaw.DicomDataSettings.CurrentXRayThreshold;
            }
            else
            {
                PANORAMA_IMAGE_THRESHOLD = -100f;
            }
        }

        /// <summary>
        /// Builds two series of imagesCountInOneDirection slices around an implant, each rendered
        /// with a scale bar. The first window is spanned by the implant axis and by the ridge
        /// tangent flattened into the plane across that axis, and carries mesial/distal labels. The
        /// second is spanned by the axis and the direction across the ridge, and carries labial or
        /// buccal against palatal or lingual labels. Within each series the slices step along that
        /// window's normal. With the default count of 5 the result holds 10 images, first series
        /// first.
        /// </summary>
        public ObservableCollection<CrossSectionImage> GetCrossSectionImagesForImplant(IImplantInformation implant, int imagesCountInOneDirection = 5)
        {
            int startPointIndex = 0;
            int interpolationIndex = 0;
            // The implant must be a PlanningImplant. The as cast gives null otherwise, and reading
            // AxisUp would then throw.
            Vec3 implantOrientation = (implant as PlanningImplant).AxisUp;
            // Finds the ridge-curve render point nearest to the implant centre. The two indices
            // come back by ref and choose where the tangent is estimated.
            Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(implant.ImplantCenter, ref startPointIndex, ref interpolationIndex);
            Vec3 normalized = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(startPointIndex, interpolationIndex).GetNormalized();
            // IsUpper null counts as lower jaw. An upper-jaw implant gets −1, so the window's up
            // vector points against AxisUp.
            int direction = (((ToothPart)(implant as PlanningImplant)).Tooth.IsUpper ?? false) ? -1 : 1;
            // Up side of both windows: AxisUp scaled by 40 and by the jaw sign.
            implantOrientation = implantOrientation * 40.0 * (double)direction;
            // Projecting the tangent onto the plane through the implant centre, whose normal is
            // the axis, strips its axial part. The right vector therefore stands across the axis,
            // and it is then scaled to 30.
            CPlane cPlane = new CPlane(implantOrientation, implant.ImplantCenter);
            Vec3 right_Straight = cPlane.projectVector(normalized).GetNormalized() * 30.0;
            Vec3 bottomLeft_Straight = implantOrientation + right_Straight;
            // The corner is placed so the implant centre lands in the middle of the window. With
            // up 40 long and right 30 long, it sits 20 back along up and 15 back along right.
            Vec3 center_Straight = implant.ImplantCenter - (implantOrientation + right_Straight) * 0.5;
            // Right vector of the second window: the unit tangent crossed with the unit axis,
            // which is perpendicular to both and so points across the ridge. Its length is 30
            // times the sine of the angle between tangent and axis, for example 30 when they are
            // perpendicular.
            Vec3 normalized2 = normalized.Cross(implantOrientation.GetNormalized()) * 30.0;
            _ = implantOrientation + normalized2;
            Vec3 center_Against = implant.ImplantCenter - (implantOrientation + normalized2) * 0.5;
            // Every part type listed as drawn on cross-section screenshots, plus the first DICOM
            // head scan when one exists, so the bone slice shows behind the outlines.
            List<ViewerObject> visibleObjects = (from t in Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport)
                                                 select (ViewerObject)t).ToList();
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }
            List<CrossSectionImage> first = new List<CrossSectionImage>();
            List<CrossSectionImage> second = new List<CrossSectionImage>();
            // One helper scene serves both series, because each slice render re-sets the clip
            // plane and intersection frame on it. The tooth number tells the callback which parts
            // keep their focus colours.
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, DentalData.Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), implant.ToothNumber);
            // When the setting asks for it, the bone level is added to the helper scene that both
            // series render.
            if (ApplicationSettingsProviderImplantPlanning.Instance.DisplayBoneLevelInReportCrosssectionalImages)
            {
                ImplantPlanningHelper.AddBoneLevelVisualisation(helpingScene, implant as PlanningImplant, true);
            }
            // The tangent argument is right × up normalised, which is the window normal. The
            // slices of this series therefore move through the implant along that normal. orth
            // true selects the mesial/distal labels.
            first = GetCrossSectionReportImagesOneDirection(implant, helpingScene, IN_TANGENT_DIRECTION, center_Straight, right_Straight, implantOrientation, right_Straight.Cross(implantOrientation).GetNormalized(), orth: true, imagesCountInOneDirection);
            // The second series uses its own corner and right vector with the same up vector. orth
            // false selects the labial or buccal against palatal or lingual labels.
            second = GetCrossSectionReportImagesOneDirection(implant, helpingScene, AGAINST_TANGENT_DIRECTION, center_Against, normalized2, implantOrientation, normalized2.Cross(implantOrientation).GetNormalized(), orth: false, imagesCountInOneDirection);
            List<CrossSectionImage> imagesToDraw = new List<CrossSectionImage>();
            imagesToDraw.AddRange(first);
            imagesToDraw.AddRange(second);
            return new ObservableCollection<CrossSectionImage>(imagesToDraw);
        }

        /// <summary>
        /// Builds two slice series through an anchor pin, five each by default, with no side labels
        /// because no implant information is passed. The first window is spanned by the pin axis,
        /// pointing against AxisUp, and by a right vector across both that axis and the jaw's top
        /// axis. The second window replaces that right vector with one across the axis and the
        /// first right vector. The result lists the first series, then the second.
        /// </summary>
        public ObservableCollection<CrossSectionImage> GetCrossSectionImagesForAnchorPin(AnchorPin pin)
        {
            double length = 0.0;
            OBox3 oBox = default(OBox3);
            oBox.ExtendBy(pin.BoundingBoxO, false);
            length = pin.LengthCalculated + 2.0;
            // Up side of the window, against AxisUp, scaled by (length + 2) × 1.2. For a pin 10
            // long the factor is 12 × 1.2 = 14.4.
            Vec3 vertical = pin.AxisUp * length * 1.2 * -1.0;
            Vec3 z = Jaw.ImplantPlanningData.JawAxisTop;
            z = z.Cross(vertical);
            // Right vector of the first window: perpendicular to both the jaw's top axis and the
            // pin axis, normalised, negated and scaled to 20.
            Vec3 right_Straight = -z.GetNormalized() * 20.0;
            // Corner centred on the pin's bounding box: half the right vector and half the up
            // vector back from the box centre.
            Vec3 center_Straight = oBox.Center - (right_Straight * 0.5 + vertical * 0.5);
            int startPointIndex = 0;
            int interpolationIndex = 0;
            Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(pin.GetCenter(), ref startPointIndex, ref interpolationIndex);
            z = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(startPointIndex, interpolationIndex);
            z.GetNormalized();
            // Right vector of the second window: perpendicular to the pin axis and to the first
            // right vector, normalised and scaled to 20.
            z = vertical.Cross(right_Straight);
            Vec3 normalized = z.GetNormalized() * 20.0;
            Vec3 center_Against = oBox.Center - (vertical * 0.5 + normalized * 0.5);
            List<ViewerObject> visibleObjects = (from t in Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport)
                                                 select (ViewerObject)t).ToList();
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }
            // The focus value is the pin's position in ImplantPlanningHelper.AnchorPins. The
            // anchor-pin flag makes the callback compare pins by that index.
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, DentalData.Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), ImplantPlanningHelper.AnchorPins.IndexOf(pin), IsAnchorPin: true);
            Scene parentScene = helpingScene;
            int direction = IN_TANGENT_DIRECTION;
            Vec3 bottomLeft = center_Straight;
            Vec3 right = right_Straight;
            Vec3 up = vertical;
            z = right_Straight.Cross(vertical);
            // implantInfo is null here, so GetCrossSectionReportImagesOneDirection adds no side
            // labels and logs each slice's corner and vectors as session events.
            List<CrossSectionImage> imagesDistal = GetCrossSectionReportImagesOneDirection(null, parentScene, direction, bottomLeft, right, up, z.GetNormalized());
            Scene parentScene2 = helpingScene;
            int direction2 = AGAINST_TANGENT_DIRECTION;
            Vec3 bottomLeft2 = center_Against;
            Vec3 right2 = normalized;
            Vec3 up2 = vertical;
            z = normalized.Cross(vertical);
            List<CrossSectionImage> imagesMesial = GetCrossSectionReportImagesOneDirection(null, parentScene2, direction2, bottomLeft2, right2, up2, z.GetNormalized(), orth: true);
            List<CrossSectionImage> imagesToDraw = new List<CrossSectionImage>();
            imagesToDraw.AddRange(imagesDistal);
            imagesToDraw.AddRange(imagesMesial);
            return new ObservableCollection<CrossSectionImage>(imagesToDraw);
        }

        /// <summary>
        /// Renders one shot of an implant together with its abutment and titanium base, 30 mm wide
        /// at DPI. The window's up side runs along the implant axis and is long enough to cover the
        /// assembly. Its right side, diameter plus 6 long, follows either an angled abutment's
        /// occlusal direction or the implant's asymmetric axis. Only parts of this implant's tooth,
        /// plus objects that are not tooth parts, are copied into the helper scene.
        /// </summary>
        public Image GetImplantOverviewImage(PlanningImplant pimp, bool flipIfUpperJaw)
        {
            double implantLength = 0.0;
            OBox3 oBox = default(OBox3);
            // The box grows with whichever of abutment and titanium base the tooth's config setup
            // defines, and the window height becomes the diagonal of the combined box. Once a
            // config is set, the matching part must exist on the tooth, because the indexer is
            // used without a check.
            if (pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.Abutment) != null && pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.TitanBase) != null)
            {
                oBox.ExtendBy(pimp.BoundingBoxO, false);
                oBox.ExtendBy(pimp.Tooth[ToothPartType.Abutment].BoundingBoxO, false);
                oBox.ExtendBy(pimp.Tooth[ToothPartType.TitanBase].BoundingBoxO, false);
                implantLength = oBox.Diagonal.Length;
            }
            else if (pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.Abutment) != null)
            {
                oBox.ExtendBy(pimp.BoundingBoxO, false);
                oBox.ExtendBy(pimp.Tooth[ToothPartType.Abutment].BoundingBoxO, false);
                implantLength = oBox.Diagonal.Length;
            }
            else if (pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.TitanBase) != null)
            {
                oBox.ExtendBy(pimp.BoundingBoxO, false);
                oBox.ExtendBy(pimp.Tooth[ToothPartType.TitanBase].BoundingBoxO, false);
                implantLength = oBox.Diagonal.Length;
            }
            else
            {
                oBox.ExtendBy(pimp.BoundingBoxO, false);
                // Without abutment or titanium base, the height is the implant length plus 2, for
                // example 12 for an implant 10 long.
                implantLength = pimp.LengthCalculated + 2.0;
            }
            // Only an upper-jaw implant with flipIfUpperJaw set is flipped. IsUpper null counts as
            // not upper.
            int direction = ((((ToothPart)pimp).Tooth.IsUpper == true && flipIfUpperJaw) ? -1 : 1);
            Vec3 yup = pimp.AxisUp * implantLength * (double)direction;
            Vec3 x;
            ImplantConfig config = pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.Abutment);
            // Angled abutment: its occlusal axis goes through the secondary-connection matrix and
            // then through the implant's file-load matrix into world space. It is then flattened
            // onto the plane across the implant axis, so the image faces the angulation. This
            // branch reads the file-load matrix with Value, whereas the other branch falls back to
            // identity when the matrix is missing.
            if (config != null && config.SelectedMatrixToSecondaryConnection.HasValue && !IsStraightAbutment(config))
            {
                Vec3 axis = config.SelectedMatrixToSecondaryConnection.Value.MultDirMatrix(config.SelectedAxisOcclusal);
                axis = ((ViewerObject)pimp).GetMeshData_Matrix4("ImplantMatrixOnFileLoad").Value.MultDirMatrix(axis);
                CPlane cPlane = new CPlane(pimp.AxisUp.GetNormalized(), ((ViewerObject)pimp).GetCenter());
                Vec3 pX = cPlane.projectVector(axis);
                // Width example: an implant diameter of 4 gives a right vector 10 long.
                x = pX.GetNormalized() * (pimp.DiameterCalculated + 6.0);
            }
            else
            {
                // Straight abutment or no abutment: the asymmetric axis is rotated about AxisUp by
                // the reference rotation offset, moved into world space, and crossed with the up
                // vector to give a right vector across the implant.
                Matrix4 mRotation = Matrix4.Rotation(pimp.AxisUp, pimp.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedReferenceRotationOffset);
                Vec3 xup = ((((ViewerObject)pimp).GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Identity) * ((ViewerObject)pimp).MatrixToWorld * mRotation).MultDirMatrix(pimp.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedAxisAsymmetric).GetNormalized();
                x = xup.Cross(yup).GetNormalized() * (pimp.DiameterCalculated + 6.0);
            }
            // Corner placed so the centre of the combined box sits in the middle of the window.
            Vec3 center = oBox.Center - (x * 0.5 + yup * 0.5);
            List<ViewerObject> visibleObjects = (from t in Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnOverviewImageInReport)
                                       select (ViewerObject)t).ToList();
            // Parts of other teeth are dropped, while objects that are not ToothParts stay.
            IEnumerable<ViewerObject> objectsToRemove = from t in visibleObjects
                                                        where t is ToothPart && (t as ToothPart).Tooth.ToothNumber != pimp.ToothNumber
                                                        select t;
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects.Except(objectsToRemove).ToList(), SetViewerObjectPropertiesForReportImplantOverviewImage, DentalData.Config.ColorParams.GetColor("ImplantPlanningReportImplantOverviewImageBackground", Color.Black), pimp.ToothNumber);
            // The arrow is added whenever flipIfUpperJaw is set, whatever the jaw, and it lies
            // along the window's right direction through the implant centre.
            if (flipIfUpperJaw)
            {
                // Arrow runs 10 × x either side of the implant centre, for example ±100 when x
                // is 10 long.
                ArrowObject arrowObject = new ArrowObject(helpingScene, new LineSegment(((ViewerObject)pimp).GetCenter() - x * 10.0, ((ViewerObject)pimp).GetCenter() + x * 10.0));
                ((ViewerObject)arrowObject).DrawStyle3D = DrawStyle3D.PointsAndLines;
            }
            return GenerateCrossSectionReportImage(helpingScene, 30.0, DPI, center, x, yup);
        }

        /// <summary>
        /// Renders a view of the jaw around one anchor pin. Every anchor pin and the first head
        /// scan are copied, and the callback puts the head scan in head mode. The chosen pin gets
        /// its index as a label, offset by JawAxisLeft × 8, and a red wireframe box around it.
        /// </summary>
        public Image GetAnchorPinJawOverviewImage(AnchorPin pin)
        {
            List<ViewerObject> visibleObjects = (from t in Jaw.AllPartsOfTypes(ToothPartType.AnchorPin)
                                       select (ViewerObject)t).ToList();
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportAnchorPinJawOverviewImage, DentalData.Config.ColorParams.GetColor("ImplantPlanningReportImplantOverviewImageBackground", Color.Black), 0);
            ViewerObjectDescriptionObject viewerObjectDescriptionObject = new ViewerObjectDescriptionObject(helpingScene, pin, pin.PinIndex, pin.PinIndex, ((ViewerObject)pin).GetCenter() + Jaw.ImplantPlanningData.JawAxisLeft * 8.0);
            viewerObjectDescriptionObject.FontSize = 7.0;
            BoxObject boxObject = new BoxObject(helpingScene);
            ((ViewerObject)boxObject).SerializationDisabled = true;
            ((ViewerObject)boxObject).SetColorDiffuseAndSpecular(Color.Red);
            ((ViewerObject)boxObject).Wireframe = true;
            ((ViewerObject)boxObject).LineThickness = 2.0;
            ((ViewerObject)boxObject).DrawStyle3D = DrawStyle3D.PointsAndLines;
            helpingScene.AddObject(boxObject);
            // The box extent is the pin's bounding box in the jaw's top/left frame, enlarged 1.5
            // times. It is set after the box has been added to the helper scene.
            boxObject.Box = ((ViewerObject)pin).GetBoundingBoxO_XY(Jaw.ImplantPlanningData.JawAxisTop, Jaw.ImplantPlanningData.JawAxisLeft).GetScaled(1.5);
            Vec3 bottomLeft = ((ViewerObject)pin).GetCenter();
            // The window is 100 × 100 along JawAxisLeft and JawAxisTop, centred on the pin, so the
            // corner goes 50 back along each axis.
            bottomLeft = bottomLeft - Jaw.ImplantPlanningData.JawAxisLeft * 50.0 - Jaw.ImplantPlanningData.JawAxisTop * 50.0;
            // Moving the corner 100 along JawAxisFront moves the window plane, which is also where
            // GenerateCrossSectionReportImage puts the DICOM clip plane.
            bottomLeft += Jaw.ImplantPlanningData.JawAxisFront * 100.0;
            return GenerateCrossSectionReportImage(helpingScene, 30.0, DPI, bottomLeft, Jaw.ImplantPlanningData.JawAxisLeft * 100.0, Jaw.ImplantPlanningData.JawAxisTop * 100.0);
        }

        /// <summary>
        /// Renders a shot of one anchor pin on its own. Up runs against AxisUp for the pin length
        /// plus 2. The right side, 6 long, is perpendicular to that and to the fixation config's
        /// asymmetric axis rotated by its reference offset. The window is centred on the pin's
        /// bounding box.
        /// </summary>
        public Image GetAnchorPinOverviewImage(AnchorPin pin, bool flipIfUpperJaw)
        {
            double length = 0.0;
            OBox3 oBox = default(OBox3);
            oBox.ExtendBy(pin.BoundingBoxO, false);
            length = pin.LengthCalculated + 2.0;
            Vec3 direction = -pin.AxisUp * length;
            Vec3 asymmetricAxis = Matrix4.Rotation(pin.AxisUp, pin.ArtificialTooth.ImplantConfigs.FixationConfig.SelectedReferenceRotationOffset) * pin.ArtificialTooth.ImplantConfigs.FixationConfig.SelectedAxisAsymmetric;
            Vec3 x = asymmetricAxis.Cross(direction).GetNormalized() * 6.0;
            Vec3 bottomLeft = oBox.Center - (x * 0.5 + direction * 0.5);
            // Only the pin itself is copied into the helper scene, styled by the overview
            // callback.
            Scene helpingScene = GetHelpingScene(ParentScene, new List<ViewerObject> { pin }, SetViewerObjectPropertiesForReportImplantOverviewImage, DentalData.Config.ColorParams.GetColor("ImplantPlanningReportImplantOverviewImageBackground", Color.Black), ImplantPlanningHelper.AnchorPins.IndexOf(pin), IsAnchorPin: true);
            return GenerateCrossSectionReportImage(helpingScene, 30.0, DPI, bottomLeft, x, direction);
        }

        /// <summary>
        /// Renders the X-ray panorama along the ridge curve without overlays. When the first head
        /// scan is null the image stays null, yet an OpgImage with the caption is still returned.
        /// </summary>
        public OpgImage GetXRayPanoramaImageWithoutImplants()
        {
            Image image = null;
            if (Jaw.DicomHeadScans[0] != null)
            {
                // Panorama inputs: width from XRAY_PANORAMA_REPORT_IMAGE_HORIZONTAL_WIDTH, black
                // level from the constructor threshold, full opacity, and the jaw's ridge curve,
                // top axis and panorama thickness.
                image = GenerateXRayPanoramaReportImage(ParentScene, Jaw.DicomHeadScans[0], null, XRAY_PANORAMA_REPORT_IMAGE_HORIZONTAL_WIDTH, DPI, PANORAMA_IMAGE_THRESHOLD, 1f, Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve, Jaw.ImplantPlanningData.JawAxisTop, Jaw.ImplantPlanningData.PanoramaThickness);
            }
            return new OpgImage(image, DentalConfig.ConfigBase.Translation["ImplantPlanningReport.OpgImageWithoutImplants"]);
        }

        /// <summary>
        /// Stores the width in the field before rendering, so it also applies to every later
        /// panorama call on this instance.
        /// </summary>
        public OpgImage GetXRayPanoramaImageWithoutImplants(int horizontalWidthInMm)
        {
            XRAY_PANORAMA_REPORT_IMAGE_HORIZONTAL_WIDTH = horizontalWidthInMm;
            return GetXRayPanoramaImageWithoutImplants();
        }

        /// <summary>
        /// The same panorama with every part listed as drawn on panorama screenshots mapped into
        /// it. The caption adds the distortion warning on a new line.
        /// </summary>
        public OpgImage GetXRayPanoramaImageWithImplants()
        {
            Image image = null;
            if (Jaw.DicomHeadScans[0] != null)
            {
                image = GenerateXRayPanoramaReportImage(ParentScene, Jaw.DicomHeadScans[0], Jaw.AllPartsOfType(ToothPartTypeCollection.DrawnOnXRayPanoramaScreenshotInReport).OfType<ViewerObject>().ToList(), XRAY_PANORAMA_REPORT_IMAGE_HORIZONTAL_WIDTH, DPI, PANORAMA_IMAGE_THRESHOLD, 1f, Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve, Jaw.ImplantPlanningData.JawAxisTop, Jaw.ImplantPlanningData.PanoramaThickness);
            }
            return new OpgImage(image, DentalConfig.ConfigBase.Translation["ImplantPlanningReport.OpgImageWithImplants"] + Environment.NewLine + DentalConfig.ConfigBase.Translation["ImplantPlanningReport.PanoramicDistortionWarningText"]);
        }

        /// <summary>
        /// Builds numberOfImages slices across the ridge at one implant, stepping stepSize along
        /// the ridge tangent, each with horizontal and vertical legends. The window is 30 wide
        /// across the ridge and 40 high along the jaw's top axis, and it is centred on the implant.
        /// </summary>
        public ObservableCollection<CrossSectionImage> GetCrossSectionReportImages(IImplantInformation implantInfo, int numberOfImages, double stepSize)
        {
            ObservableCollection<CrossSectionImage> images = new ObservableCollection<CrossSectionImage>();
            int startPointIndex = 0;
            int interpolationIndex = 0;
            Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(implantInfo.ImplantCenter, ref startPointIndex, ref interpolationIndex);
            // QuadrantCoefficient multiplies the unit tangent, so its sign decides which way along
            // the ridge the series runs.
            Vec3 dir = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(startPointIndex, interpolationIndex).GetNormalized() * (double)implantInfo.QuadrantCoefficient;
            Vec3 up = Jaw.ImplantPlanningData.JawAxisTop * 40.0;
            // Right vector perpendicular to the tangent and the top axis, normalised and scaled to
            // 30.
            Vec3 x = dir.Cross(up).GetNormalized() * 30.0;
            Vec3 bottomLeft = implantInfo.ImplantCenter - (up + x) * 0.5;
            // The series starts half the span from its first to its last slice before the implant.
            // With 5 images and step 1, the shift is 2 and the recorded offsets are −2, −1, 0, 1,
            // 2. With 4 images they are −1.5, −0.5, 0.5, 1.5.
            double shiftInNumberOfIntervals = ((double)(numberOfImages - 1) * stepSize) / 2.0;
            // Both the corner and the right vector move by the shift, so each slice's right vector
            // also carries a tangent component equal to that slice's offset.
            x -= dir * shiftInNumberOfIntervals;
            bottomLeft -= dir * shiftInNumberOfIntervals;
            List<ViewerObject> visibleObjects = (from t in Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport)
                                       select (ViewerObject)t).ToList();
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }
            // One helper scene serves every slice, because each render re-sets the cut for its own
            // window.
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, DentalData.Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), implantInfo.ToothNumber);
            for (int i = 0; i < numberOfImages; i++)
            {
                Image image = GenerateCrossSectionReportImage(helpingScene, 30.0, DPI, bottomLeft, x, up);
                // The legends measure the current lengths of x and up, so the horizontal legend
                // includes the tangent component added to x.
                image = ReportImageGeneratorHelper.AddLegend(image, x.Length, DPI, Orientation.Horizontal);
                image = ReportImageGeneratorHelper.AddLegend(image, up.Length, DPI, Orientation.Vertical);
                Brush penBrush = Brushes.Blue;
                // The recorded offset is the negated shift, and the shift decreases by stepSize
                // after each slice.
                if (-shiftInNumberOfIntervals < 0.0)
                {
                    penBrush = Brushes.Red;
                }
                else if (-shiftInNumberOfIntervals > 0.0)
                {
                    penBrush = Brushes.Green;
                }
                // Colour example: with 5 images and step 1 the brushes run red, red, blue, green,
                // green. With 4 images they run red, red, green, green, as no slice has offset 0.
                images.Add(new CrossSectionImage(image, -shiftInNumberOfIntervals, penBrush));
                // Advancing both vectors by stepSize keeps the corner and the right vector moving
                // together.
                x += dir * stepSize;
                bottomLeft += dir * stepSize;
                shiftInNumberOfIntervals -= stepSize;
            }
            return images;
        }

        /// <summary>
        /// Renders a slice across the implant axis, in the plane through the implant centre whose
        /// normal is AxisUp, with a scale bar. The window is spanned by the jaw's front and left
        /// axes projected onto that plane and scaled by 20, and it is centred on the implant's
        /// bounding box. The second callback draws the focused implant filled instead of outlined.
        /// </summary>
        public Image GetCrossSectionImageAlongImplantAxis(PlanningImplant pimp)
        {
            OBox3 oBox = default(OBox3);
            oBox.ExtendBy(pimp.BoundingBoxO, false);
            _ = pimp.LengthCalculated;
            // Any implant not in the upper jaw, including IsUpper null, gets −1, which negates the
            // left-axis side of the window.
            int direction = ((((ToothPart)pimp).Tooth.IsUpper == true) ? 1 : -1);
            CPlane cPlane = new CPlane(pimp.AxisUp, ((ViewerObject)pimp).GetCenter());
            Vec3 z = cPlane.projectVector(Jaw.ImplantPlanningData.JawAxisFront) * 20.0;
            Vec3 x = cPlane.projectVector(Jaw.ImplantPlanningData.JawAxisLeft) * 20.0 * (double)direction;
            Vec3 bottomLeft = oBox.Center - (x * 0.5 + z * 0.5);
            List<ViewerObject> visibleObjects = (from t in Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport)
                                       select (ViewerObject)t).ToList();
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage2, DentalData.Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), pimp.ToothNumber);
            return GenerateCrossSectionReportImageWithScale(helpingScene, 30.0, DPI, bottomLeft, x, z);
        }

        /// <summary>
        /// Uses the same plane as GetCrossSectionImageAlongImplantAxis, but scaled by 60 so a wider
        /// area appears, and without a scale bar. The standard callback outlines every implant. The
        /// implant also gets a tooth-number label and a red wireframe box 1.5 times its bounding
        /// box.
        /// </summary>
        public Image GetCrossSectionOverviewImage(PlanningImplant pimp)
        {
            OBox3 oBox = default(OBox3);
            oBox.ExtendBy(pimp.BoundingBoxO, false);
            _ = pimp.LengthCalculated;
            CPlane cPlane = new CPlane(pimp.AxisUp, ((ViewerObject)pimp).GetCenter());
            int direction = ((((ToothPart)pimp).Tooth.IsUpper == true) ? 1 : -1);
            Vec3 z = cPlane.projectVector(Jaw.ImplantPlanningData.JawAxisFront) * 60.0;
            Vec3 x = cPlane.projectVector(Jaw.ImplantPlanningData.JawAxisLeft) * 60.0 * (double)direction;
            Vec3 bottomLeft = oBox.Center - (x * 0.5 + z * 0.5);
            List<ViewerObject> visibleObjects = (from t in Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport)
                                       select (ViewerObject)t).ToList();
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, DentalData.Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), pimp.ToothNumber);
            ViewerObjectDescriptionObject viewerObjectDescriptionObject = new ViewerObjectDescriptionObject(helpingScene, pimp, ((ToothPart)pimp).ToothNumberStringForDisplay, ((ToothPart)pimp).ToothNumberStringForDisplay, ((ViewerObject)pimp).GetCenter() + Jaw.ImplantPlanningData.JawAxisLeft * 8.0);
            viewerObjectDescriptionObject.FontSize = 7.0;
            BoxObject boxObject = new BoxObject(helpingScene);
            ((ViewerObject)boxObject).SerializationDisabled = true;
            ((ViewerObject)boxObject).SetColorDiffuseAndSpecular(Color.Red);
            ((ViewerObject)boxObject).Wireframe = true;
            ((ViewerObject)boxObject).LineThickness = 2.0;
            ((ViewerObject)boxObject).DrawStyle3D = DrawStyle3D.PointsAndLines;
            helpingScene.AddObject(boxObject);
            boxObject.Box = ((ViewerObject)pimp).GetBoundingBoxO_XY(pimp.AxisUp, x).GetScaled(1.5);
            return GenerateCrossSectionReportImage(helpingScene, 30.0, DPI, bottomLeft, x, z);
        }

        /// <summary>
        /// Renders a slice along an anchor pin with a scale bar. Up runs against AxisUp for (length
        /// + 2) × 1.7, and right is 20 long, perpendicular to that and to the jaw's top axis. Every
        /// planning implant in the pin's jaw gets a tooth-number label at its centre and a red
        /// wireframe box.
        /// </summary>
        public Image GetCrossSectionImageAlongAnchorPinAxis(AnchorPin pin)
        {
            double length = 0.0;
            OBox3 oBox = default(OBox3);
            oBox.ExtendBy(pin.BoundingBoxO, false);
            length = pin.LengthCalculated + 2.0;
            Vec3 vertical = pin.AxisUp * length * 1.7 * -1.0;
            Vec3 z = Jaw.ImplantPlanningData.JawAxisTop;
            z = z.Cross(vertical);
            Vec3 right_Straight = -z.GetNormalized() * 20.0;
            Vec3 center_Straight = oBox.Center - (right_Straight * 0.5 + vertical * 0.5);
            List<ViewerObject> visibleObjects = (from t in Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport)
                                       select (ViewerObject)t).ToList();
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, DentalData.Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), ImplantPlanningHelper.AnchorPins.IndexOf(pin), IsAnchorPin: true);
            foreach (ToothPart item in Jaw.AllPartsOfType(ToothPartType.PlanningImplant))
            {
                // IsUpper and IsLower of the pin and of each implant are read with Value, so they
                // must be set. An upper pin skips implants not marked upper, and a lower pin skips
                // implants not marked lower.
                if (pin.IsUpper.Value && !item.IsUpper.Value)
                {
                    continue;
                }
                if (pin.IsLower.Value && !item.IsLower.Value)
                {
                    continue;
                }
                PlanningImplant planningImplant = item as PlanningImplant;
                ViewerObjectDescriptionObject viewerObjectDescriptionObject = new ViewerObjectDescriptionObject(helpingScene, planningImplant, ((ToothPart)planningImplant).ToothNumberStringForDisplay, ((ToothPart)planningImplant).ToothNumberStringForDisplay, ((ViewerObject)planningImplant).GetCenter());
                viewerObjectDescriptionObject.FontSize = 2.0;
                BoxObject boxObject = new BoxObject(helpingScene);
                ((ViewerObject)boxObject).SerializationDisabled = true;
                ((ViewerObject)boxObject).SetColorDiffuseAndSpecular(Color.Red);
                ((ViewerObject)boxObject).Wireframe = true;
                ((ViewerObject)boxObject).LineThickness = 2.0;
                ((ViewerObject)boxObject).DrawStyle3D = DrawStyle3D.PointsAndLines;
                helpingScene.AddObject(boxObject);
                // The box is taken in the frame of the window normal and the right vector, then
                // scaled tenfold in its third component.
                boxObject.Box = ((ViewerObject)planningImplant).GetBoundingBoxO_XY(vertical.Cross(right_Straight), right_Straight).GetScaled(new Vec3(1.0, 1.0, 10.0));
            }
            return GenerateCrossSectionReportImageWithScale(helpingScene, 30.0, DPI, center_Straight, right_Straight, vertical);
        }

        /// <summary>
        /// Renders the window given by bottomLeft, right and up from a helper scene. It returns
        /// null for a non-positive width or DPI, or for an uninitialised scene. It throws
        /// FailedOffscreenRenderedImageException when rendering yields no image. Each copied
        /// object's cut is re-set for this window before drawing, so one scene can be rendered at
        /// many windows in turn.
        /// </summary>
        private Image GenerateCrossSectionReportImage(Scene scene, double imageWidthInMm, double dpi, Vec3 bottomLeft, Vec3 right, Vec3 up)
        {
            if (dpi <= 0.0 || imageWidthInMm <= 0.0)
            {
                return null;
            }
            int widthInPixel = ReportImageGeneratorHelper.sizeInPixel(imageWidthInMm, dpi);
            if (!scene.IsInitialized)
            {
                return null;
            }
            // The window normal is up × right. The DICOM clip plane lies in the window plane with
            // the opposite normal. The same three axes, with origin at the corner, form the frame
            // for mesh intersections.
            Vec3 normalized = up.Cross(right).GetNormalized();
            CPlane cutOffPlane = new CPlane(-normalized, bottomLeft);
            Matrix4 matrixToWorld = Matrix4.TransformationFromCoordinateSystem(right, up, normalized, bottomLeft);
            // DICOM objects get clip plane 0, mesh tooth parts get the frame as their
            // intersector_matrix effect parameter, and safety-distance objects rebuild their
            // intersection rectangle from it. Other objects are drawn unchanged.
            foreach (ViewerObject viewerObject in scene.ViewerObjects)
            {
                if (viewerObject is DicomObject)
                {
                    (viewerObject as DicomObject).SetClipPlane(0, cutOffPlane);
                }
                else if (viewerObject is ToothPart && viewerObject.IsMeshObject)
                {
                    viewerObject.SetRenderEffectParameter("intersector_matrix", matrixToWorld);
                }
                else if (viewerObject is ImplantPlanningSafetyDistanceObject || viewerObject is AnchorPinSafetyDistanceObject)
                {
                    viewerObject.UpdateIntersectionRectangleOfVolumeMeshObject(matrixToWorld);
                }
            }
            // The width in pixels comes from sizeInPixel. The vertical size is capped at
            // MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION.
            Image image = scene.DrawToImage(bottomLeft, right, up, widthInPixel, useHighQuality: true, MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION);
            if (image == null)
            {
                throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered cross-section image is null");
            }
            return image;
        }

        /// <summary>
        /// Works like GenerateCrossSectionReportImage, but switches the scene's scale bar on for
        /// this render with fixed tick heights, font size 40 and no adaptive grid. The earlier
        /// ScaleSettings are put back only after a successful render. The uninitialised-scene
        /// return and the null-image exception leave the report settings on the scene.
        /// </summary>
        private Image GenerateCrossSectionReportImageWithScale(Scene scene, double imageWidthInMm, double dpi, Vec3 bottomLeft, Vec3 right, Vec3 up)
        {
            if (dpi <= 0.0 || imageWidthInMm <= 0.0)
            {
                return null;
            }
            // Saved so that the scene's own scale settings can be restored after the render.
            ScaleSettings prevScaleSetting = scene.ScaleSettings;
            ScaleSettings settings = new ScaleSettings();
            settings.FontSize = 40.0;
            settings.UseDPIScalingAwareFontSize = false;
            settings.Enabled = true;
            settings.CmTickHeightInPixel = 16.0;
            settings.HalfCmTickHeightInPixel = 11.0;
            settings.MmTickHeightInPixel = 6.0;
            settings.ScaleLineThickness = 2.0;
            // Tick heights and line widths are in pixels and fixed, and the font size ignores DPI
            // scaling, so every report slice gets the same scale bar.
            settings.ScaleLineBorderWidth = 2.0;
            settings.AdaptiveGrid = false;
            scene.ScaleSettings = settings;
            int widthInPixel = ReportImageGeneratorHelper.sizeInPixel(imageWidthInMm, dpi);
            if (!scene.IsInitialized)
            {
                return null;
            }
            Vec3 normalized = up.Cross(right).GetNormalized();
            CPlane cutOffPlane = new CPlane(-normalized, bottomLeft);
            Matrix4 matrixToWorld = Matrix4.TransformationFromCoordinateSystem(right, up, normalized, bottomLeft);
            foreach (ViewerObject viewerObject in scene.ViewerObjects)
            {
                if (viewerObject is DicomObject)
                {
                    (viewerObject as DicomObject).SetClipPlane(0, cutOffPlane);
                }
                else if (viewerObject is ToothPart && viewerObject.IsMeshObject)
                {
                    viewerObject.SetRenderEffectParameter("intersector_matrix", matrixToWorld);
                }
                else if (viewerObject is ImplantPlanningSafetyDistanceObject || viewerObject is AnchorPinSafetyDistanceObject)
                {
                    viewerObject.UpdateIntersectionRectangleOfVolumeMeshObject(matrixToWorld);
                }
            }
            Image result = scene.DrawToImage(bottomLeft, right, up, widthInPixel, useHighQuality: true, MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION);
            if (result == null)
            {
                throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered cross-section image with scale is null");
            }
            scene.ScaleSettings = prevScaleSetting;
            return result;
        }

        /// <summary>
        /// Fills the left and right side labels for a slice. Both stay empty when implantInfo is
        /// null or its tooth number lies in no range. With orth set, the ranges 11–18, 21–28, 31–38
        /// and 41–48 choose a mesial/distal order. Otherwise eight ranges pick labial or buccal for
        /// the right side and palatal or lingual for the left. Example: tooth 24 with orth gives
        /// left mesial and right distal.
        /// </summary>
        private void GetReportImageToothSideLabels(IImplantInformation implantInfo, out string labelLeft, out string labelRight, bool orth = false)
        {
            labelLeft = "";
            labelRight = "";
            if (implantInfo == null)
            {
                return;
            }
            if (orth)
            {
                string mesial = DentalConfig.ConfigBase.Translation["mesial"];
                string distal = DentalConfig.ConfigBase.Translation["distal"];
                List<Tuple<int, int>> boundaries = new List<Tuple<int, int>>
                {
                    new Tuple<int, int>(11, 18),
                    new Tuple<int, int>(21, 28),
                    new Tuple<int, int>(31, 38),
                    new Tuple<int, int>(41, 48)
                };
                string[] labelsLeft = new string[4] { distal, mesial, mesial, distal };
                string[] labelsRight = new string[4] { mesial, distal, distal, mesial };
                // A tooth number outside every range, such as 19 or 50, gives −1, and the labels
                // stay empty.
                int index = boundaries.FindIndex((Tuple<int, int> x) => implantInfo.ToothNumber >= x.Item1 && implantInfo.ToothNumber <= x.Item2);
                if (index >= 0)
                {
                    labelLeft = labelsLeft[index];
                    labelRight = labelsRight[index];
                }
            }
            else
            {
                string labial = DentalConfig.ConfigBase.Translation["labial"];
                string buccal = DentalConfig.ConfigBase.Translation["buccal"];
                string lingual = DentalConfig.ConfigBase.Translation["lingual"];
                string palatal = DentalConfig.ConfigBase.Translation["palatal"];
                List<Tuple<int, int>> boundaries = new List<Tuple<int, int>>
                {
                    new Tuple<int, int>(11, 13),
                    new Tuple<int, int>(14, 18),
                    new Tuple<int, int>(21, 23),
                    new Tuple<int, int>(24, 28),
                    new Tuple<int, int>(31, 33),
                    new Tuple<int, int>(33, 38),
                    new Tuple<int, int>(41, 43),
                    new Tuple<int, int>(44, 48)
                };
                string[] labelsLeft = new string[8] { palatal, palatal, palatal, palatal, lingual, lingual, lingual, lingual };
                string[] labelsRight = new string[8] { labial, buccal, labial, buccal, labial, buccal, labial, buccal };
                // FindIndex stops at the first match. Tooth 33 falls in (31,33) first and gets
                // lingual/labial, while 36 reaches (33,38) and gets lingual/buccal.
                int index = boundaries.FindIndex((Tuple<int, int> x) => implantInfo.ToothNumber >= x.Item1 && implantInfo.ToothNumber <= x.Item2);
                if (index >= 0)
                {
                    labelLeft = labelsLeft[index];
                    labelRight = labelsRight[index];
                }
            }
        }

        /// <summary>
        /// Renders count slices with scale bars, each shifted from the given window by an offset
        /// along tangent. Each slice is tagged with its offset and a brush: red below zero, blue at
        /// zero, green above. Side labels are stamped on when implantInfo is given. Without it, the
        /// corner and vectors of each slice are logged as session events.
        /// </summary>
        private List<CrossSectionImage> GetCrossSectionReportImagesOneDirection(IImplantInformation implantInfo, Scene helpingScene, int direction, Vec3 bottomLeft, Vec3 right, Vec3 up, Vec3 tangent, bool orth = false, int count = 5)
        {
            List<CrossSectionImage> listOfCrossSectionImages = new List<CrossSectionImage>();
            Vec3 tmpright = right;
            Vec3 tmpbottomLeft = bottomLeft;
            string labelLeft = "";
            string labelRight = "";
            if (implantInfo != null)
            {
                GetReportImageToothSideLabels(implantInfo, out labelLeft, out labelRight, orth);
            }
            int counter = 0;
            while (true)
            {
                // Offsets start at −(count/2) steps, using integer division. Count 5 with step 1
                // gives −2, −1, 0, 1, 2. Count 4 gives −2, −1, 0, 1, so even counts reach one step
                // further on the negative side.
                double n_distance = (double)counter * STEP_SIZE;
                n_distance -= (double)(count / 2) * STEP_SIZE;
                // Both the right vector and the corner take the offset, as in
                // GetCrossSectionReportImages.
                tmpright = right + tangent * n_distance;
                tmpbottomLeft = bottomLeft + tangent * n_distance;
                counter++;
                if (implantInfo == null)
                {
                    DentalConfig.ErrorReporting.AddSessionEvent("tmpbottomleft : " + tmpbottomLeft.ToString());
                    DentalConfig.ErrorReporting.AddSessionEvent("tmpRight : " + tmpright.ToString());
                    DentalConfig.ErrorReporting.AddSessionEvent("tmpUp: " + up.ToString());
                }
                Image image = GenerateCrossSectionReportImageWithScale(helpingScene, 30.0, DPI, tmpbottomLeft, tmpright, up);
                Brush penBrush = Brushes.Blue;
                if (n_distance < 0.0)
                {
                    penBrush = Brushes.Red;
                }
                else if (n_distance > 0.0)
                {
                    penBrush = Brushes.Green;
                }
                if (implantInfo != null)
                {
                    // AddLabels stamps the two side strings onto the rendered image at DPI.
                    image = ReportImageGeneratorHelper.AddLabels(image, labelLeft, labelRight, DPI);
                }
                listOfCrossSectionImages.Add(new CrossSectionImage(image, n_distance, penBrush));
                // The check comes after the add, so a count of 0 or less still yields one slice,
                // at offset 0.
                if (counter >= count)
                {
                    break;
                }
            }
            return listOfCrossSectionImages;
        }

        /// <summary>
        /// Makes an offscreen scene that shares parentScene's viewer, copies each visible object
        /// into it and runs vobjCallback on every copy. It returns null when parentScene is null or
        /// the new scene did not initialise. Otherwise it sets the background and records the scene
        /// in _activeScenes. Copies are linked to their sources' meshes through SetSharedMesh, and
        /// they take the source's matrix, material and opacity.
        /// </summary>
        private Scene GetHelpingScene(Scene parentScene, List<ViewerObject> visibleObjects, ViewerObjectDelegate vobjCallback, Color backgroundColor, int toothNumber, bool IsAnchorPin = false)
        {
            if (parentScene != null)
            {
                int lineThickness = ReportImageGeneratorHelper.sizeInPixel(INTERSECTION_LINE_WIDTH, DPI);
                if (lineThickness == 0)
                {
                    lineThickness = 1;
                }
                // The scene is created and initialised on the application dispatcher thread.
                // Invoke waits for that to finish, so the code below already sees the result.
                // ViewerSharingParent is assigned before Initialize.
                Scene scene = Application.Current.Dispatcher.Invoke(() =>
                {
                    Scene newScene = new Scene
                    {
                        ViewerSharingParent = parentScene
                    };
                    newScene.Initialize();
                    return newScene;
                });
                foreach (ViewerObject visibleObject in visibleObjects)
                {
                    ViewerObject viewerObject = null;
                    // DICOM: a new scan around a voxelation object built from the source, keeping
                    // its display window and using the bone reference as iso threshold. This step
                    // needs Jaw.DicomDataSettings, which the constructor allows to be null.
                    if (visibleObject is DicomObject)
                    {
                        DicomScan dicomScan = new DicomScan(scene);
                        dicomScan.SetObject3D(new VoxelationObject(scene, visibleObject));
                        dicomScan.CurrentWindow = (visibleObject as DicomScan).CurrentWindow;
                        dicomScan.IsoInnerThreshold = (float)Jaw.DicomDataSettings.ReferenceForBone.Value;
                        viewerObject = dicomScan;
                    }
                    else if (visibleObject is PlanningImplant)
                    {
                        PlanningImplant visibleImplant = visibleObject as PlanningImplant;
                        // The implant copy comes from CreateSecondaryPlanningImplantWithDummyTooth
                        // with the source's tooth number. updateMatrix false leaves the matrix to
                        // the common step below.
                        PlanningImplant planningImplant = ImplantPlanningHelper.CreateSecondaryPlanningImplantWithDummyTooth(visibleImplant, scene, visibleImplant.ToothNumber);
                        visibleImplant.SetSharedMesh(planningImplant, updateMatrix: false);
                        viewerObject = planningImplant;
                        viewerObject.IsAddedToViewer = true;
                        viewerObject.LineThickness = lineThickness;
                        (viewerObject as PlanningImplant).UpdateVisualization();
                    }
                    else if (visibleObject is AnchorPin)
                    {
                        AnchorPin anchorPin = visibleObject as AnchorPin;
                        // The ArtificialTooth of the pin copy is carried over from the source, and
                        // its matrix is set in the common step below.
                        AnchorPin newCopy = ImplantPlanningHelper.CreateSecondaryAnchorPinWithDummyTooth(anchorPin, scene, 31);
                        newCopy.ArtificialTooth = anchorPin.ArtificialTooth;
                        anchorPin.SetSharedMesh(newCopy, updateMatrix: false);
                        viewerObject = newCopy;
                        viewerObject.IsAddedToViewer = true;
                        viewerObject.LineThickness = lineThickness;
                        (viewerObject as AnchorPin).UpdateVisualization();
                    }
                    else if (visibleObject is ImplantPlanningSafetyDistanceObject && ApplicationSettingsProviderImplantPlanning.Instance.DisplaySafetyDistanceInReportCrosssectionalImages)
                    {
                        // This branch runs only when the report setting shows safety distances;
                        // otherwise the object falls to the last branch. A new volume mesh is
                        // built around the parent implant's collision hull when the parent is a
                        // PlanningImplant, and the iso level is copied from the source.
                        ImplantPlanningSafetyDistanceObject safetyDist = visibleObject as ImplantPlanningSafetyDistanceObject;
                        ImplantPlanningSafetyDistanceObject newSafetyDist = new ImplantPlanningSafetyDistanceObject(scene);
                        if (safetyDist.ChildObjectParent is PlanningImplant parentPlanningImplant)
                        {
                            newSafetyDist.SetObject3DByCreatingNewVolumeMeshObjectBasedOnMesh(parentPlanningImplant.CollisionHullObject_InternalForCollisionDetection, 5.5f, 12, 4.0);
                        }
                        newSafetyDist.SetVolumeMeshIsoLevel(safetyDist.GetVolumeMeshIsoLevel());
                        newSafetyDist.SetVolumeMeshVisualizationMode(2);
                        newSafetyDist.LineThickness = lineThickness;
                        viewerObject = newSafetyDist;
                    }
                    else if (visibleObject is AnchorPinSafetyDistanceObject && ApplicationSettingsProviderImplantPlanning.Instance.DisplaySafetyDistanceInReportCrosssectionalImages)
                    {
                        AnchorPinSafetyDistanceObject safetyDist = visibleObject as AnchorPinSafetyDistanceObject;
                        AnchorPinSafetyDistanceObject newSafetyDist = new AnchorPinSafetyDistanceObject(scene);
                        if (safetyDist.ChildObjectParent is AnchorPin parentAnchorPin)
                        {
                            newSafetyDist.SetObject3DByCreatingNewVolumeMeshObjectBasedOnMesh(parentAnchorPin.CollisionHullObject_InternalForCollisionDetection, 5.5f, 12, 4.0);
                        }
                        newSafetyDist.SetVolumeMeshIsoLevel(safetyDist.GetVolumeMeshIsoLevel());
                        newSafetyDist.SetVolumeMeshVisualizationMode(2);
                        newSafetyDist.LineThickness = lineThickness;
                        viewerObject = newSafetyDist;
                    }
                    else
                    {
                        // Any other object is copied only when it is a mesh ToothPart. Everything
                        // else is skipped without a callback.
                        if (!(visibleObject is ToothPart) || !visibleObject.IsMeshObject)
                        {
                            continue;
                        }
                        ToothPart oldTP = visibleObject as ToothPart;
                        ToothPart newTP = new ToothPart(oldTP.PartType, scene);
                        oldTP.SetSharedMesh(newTP, updateMatrix: false);
                        viewerObject = newTP;
                        viewerObject.IsAddedToViewer = true;
                        // Plain copies draw their cut with the ThickIntersectionLine effect.
                        newTP.SetRenderEffect("ThickIntersectionLine");
                        viewerObject.LineThickness = lineThickness;
                    }
                    // Common to all copies: the world matrix, material and opacity follow the
                    // source before the callback can override them.
                    viewerObject.MatrixToWorld = visibleObject.MatrixToWorld;
                    viewerObject.RenderMaterial = visibleObject.RenderMaterial;
                    viewerObject.Opacity = visibleObject.Opacity;
                    viewerObject.IsAddedToViewer = true;
                    vobjCallback?.Invoke(viewerObject, visibleObject, toothNumber, IsAnchorPin);
                }
                // If initialisation failed, the scene is neither tracked nor returned.
                if (scene.IsInitialized)
                {
                    scene.BackColor = backgroundColor;
                    _activeScenes.Add(scene);
                    return scene;
                }
            }
            return null;
        }

        /// <summary>
        /// Disposes every helper scene made so far and empties the list. The instance can keep
        /// making images afterwards.
        /// </summary>
        public void Clear()
        {
            foreach (Scene activeScene in _activeScenes)
            {
                activeScene.Dispose();
            }
            _activeScenes.Clear();
        }

        /// <summary>
        /// Disposes the scenes and drops the list, after which the instance cannot make images.
        /// </summary>
        public void Dispose()
        {
            Clear();
            _activeScenes = null;
        }

        /// <summary>
        /// Draws a panorama from an already configured panoramic DICOM copy. Each mesh part is
        /// copied into the scene and mapped into panorama space by
        /// PanoramaMapMesh.UpdateTransformedMesh. It returns null for null inputs or a non-positive
        /// width or DPI. It throws FailedOffscreenRenderedImageException when no image comes back.
        /// </summary>
        private Image GeneratePanoramaReportImage(Scene scene, DicomScan panoramaVoxelationObject, List<ViewerObject> visibleMeshParts, double imageWidthInMm, double dpi)
        {
            if (scene == null || panoramaVoxelationObject == null)
            {
                return null;
            }
            if (imageWidthInMm <= 0.0 || dpi <= 0.0)
            {
                return null;
            }
            if (visibleMeshParts == null)
            {
                visibleMeshParts = new List<ViewerObject>();
            }
            // The window is taken from the panorama object's oriented bounding box before any
            // parts are added.
            OBox3 boundingBoxO = ((ViewerObject)panoramaVoxelationObject).BoundingBoxO;
            ((ViewerObject)panoramaVoxelationObject).Visible = true;
            {
                // The foreach casts each element to ToothPart, so the list may hold only
                // ToothParts. Parts that are not mesh objects are skipped.
                foreach (ToothPart visibleMeshPart in visibleMeshParts)
                {
                    if (((ViewerObject)visibleMeshPart).IsMeshObject)
                    {
                        if (visibleMeshPart.PartType == ToothPartType.PlanningImplant)
                        {
                            // Implants get a secondary copy plus a centred text label with the
                            // display tooth number, placed 20 below the copy's box centre in y.
                            PlanningImplant planningImplant = ImplantPlanningHelper.CreateSecondaryPlanningImplantWithDummyTooth(visibleMeshPart as PlanningImplant, scene, visibleMeshPart.Tooth.ToothNumber);
                            ((ViewerObject)planningImplant).Visible = true;
                            ((Viewer)scene).AddObject((ViewerObject)planningImplant);
                            PanoramaMapMesh.UpdateTransformedMesh((VoxelationObject)panoramaVoxelationObject, (ViewerObject)planningImplant, (ViewerObject)visibleMeshPart, true, false);
                            TextObject textObject = new TextObject(scene, planningImplant.ToothNumberForDisplay.ToString(), 2.5);
                            ((ViewerObject)textObject).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningInfoTextObjectsTextColor"));
                            ((ViewerObject)textObject).ColorAmbient = DentalData.Config.ColorParams.GetColor("ImplantPlanningInfoTextObjectsTextColor");
                            ((ViewerObject)textObject).Visible = true;
                            textObject.VerticalAlignment = 0.5;
                            textObject.HorizontalAlignment = 0.5;
                            ((Viewer)scene).AddObject((ViewerObject)textObject);
                            ((ViewerObject)textObject).Location = new Vec3(((ViewerObject)planningImplant).BoundingBox.Center.x, ((ViewerObject)planningImplant).BoundingBox.Center.y - 20.0, ((ViewerObject)planningImplant).BoundingBox.Center.z);
                        }
                        else
                        {
                            // Other parts get a plain copy. Sleeves are recoloured as metal with
                            // the tooth's sleeve reference colour.
                            ToothPart toothPart = new ToothPart(visibleMeshPart.PartType, scene);
                            ((ViewerObject)toothPart).Visible = true;
                            ((Viewer)scene).AddObject((ViewerObject)toothPart);
                            PanoramaMapMesh.UpdateTransformedMesh((VoxelationObject)panoramaVoxelationObject, (ViewerObject)toothPart, (ViewerObject)visibleMeshPart, true, false);
                            if (toothPart.PartType == ToothPartType.Sleeve)
                            {
                                ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(toothPart, visibleMeshPart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor);
                            }
                        }
                    }
                }
                int widthInPixel = ReportImageGeneratorHelper.sizeInPixel(imageWidthInMm, dpi);
                // The window spans ±axis 0 and ±axis 2 about the box centre: the corner is centre
                // − axis0 − axis2, and the sides are twice each axis.
                Image image = scene.DrawToImage(boundingBoxO.Center - boundingBoxO.GetAxis(0) - boundingBoxO.GetAxis(2), boundingBoxO.GetAxis(0) * 2.0, boundingBoxO.GetAxis(2) * 2.0, widthInPixel, useHighQuality: true, MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION);
                if (image == null)
                {
                    throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered panoramic image is null");
                }
                return image;
            }
        }

        /// <summary>
        /// Prepares a panoramic DICOM copy and hands it to GeneratePanoramaReportImage. It first
        /// makes a helper scene with no copied objects and the parent's background colour. It
        /// returns null for a null scene, scan or spline, or for a non-positive width or DPI.
        /// </summary>
        private Image GenerateXRayPanoramaReportImage(Scene scene, DicomScan dicomScan, List<ViewerObject> visibleMeshParts, double imageWidthInMm, double dpi, float threshold, float opacity, ViewerObject spline, Vec3 verticalAxis, float panoramaObjectWidth)
        {
            if (scene == null || dicomScan == null || imageWidthInMm <= 0.0 || dpi <= 0.0 || spline == null)
            {
                return null;
            }
            if (visibleMeshParts == null)
            {
                visibleMeshParts = new List<ViewerObject>();
            }
            Scene helpingScene = GetHelpingScene(scene, new List<ViewerObject>(), SetViewerObjectPropertiesForReportCrossSectionImage, scene.BackColor, 11);
            DicomScan dcopy = new DicomScan(helpingScene);
            // The scan is wrapped in a new voxelation object inside the helper scene and given the
            // identity matrix.
            dcopy.SetObject3D(new VoxelationObject(helpingScene, dicomScan));
            ((ViewerObject)dcopy).IsAddedToViewer = true;
            ((ViewerObject)dcopy).MatrixToWorld = Matrix4.Identity;
            ((ViewerObject)dcopy).Visible = false;
            // The copy starts hidden, and GeneratePanoramaReportImage makes it visible. Panoramic
            // mode is set before InitPanoramicView builds the view from the spline, vertical axis
            // and thickness.
            dcopy.VisualizationType = VoxelationObject.VisualizationMode.Panoramic;
            ((VoxelationObject)dcopy).InitPanoramicView(spline, verticalAxis, panoramaObjectWidth);
            ((VoxelationObject)dcopy).XRayBlacklevel = threshold;
            ((ViewerObject)dcopy).Opacity = opacity;
            return GeneratePanoramaReportImage(helpingScene, dcopy, visibleMeshParts, imageWidthInMm, dpi);
        }

        /// <summary>
        /// Styles copies for ordinary cross-section slices. DICOM copies switch to cross-sectional
        /// panoramic mode. If that mode is disabled, an exception is thrown only under a debugger;
        /// otherwise the scan keeps its mode. For tooth parts the first matching rule wins: pins,
        /// implants and safety distances are outlined, focused parts get their own colours, and
        /// parts of other teeth or pins get the unfocused colour.
        /// </summary>
        public void SetViewerObjectPropertiesForReportCrossSectionImage(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPinPage)
        {
            if (vobj is DicomScan)
            {
                if (!(vobj as DicomScan).IsModeDisabled(VoxelationObject.VisualizationMode.CrossSectionalImagePanoramic))
                {
                    (vobj as DicomScan).VisualizationType = VoxelationObject.VisualizationMode.CrossSectionalImagePanoramic;
                }
                else if (Debugger.IsAttached)
                {
                    throw new Exception("This mode is not allowed for the dicom object right now!");
                }
            }
            if (vobj is ToothPart)
            {
                // Every tooth part is made fully opaque, whatever the source's opacity.
                vobj.Opacity = 1.0;
                ToothPart toothPart = originalObject as ToothPart;
                // On anchor-pin pages toothNumber is a pin index, so only the pin at that index in
                // AnchorPins keeps its colour.
                if (isAnchorPinPage && toothPart is AnchorPin)
                {
                    (vobj as AnchorPin).IsInOutliningView = true;
                    if (ImplantPlanningHelper.AnchorPins.IndexOf(toothPart as AnchorPin) != toothNumber)
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    }
                    return;
                }
                // Every implant is outlined, and only implants of other teeth are greyed.
                if (vobj is PlanningImplant)
                {
                    (vobj as PlanningImplant).IsInOutliningView = true;
                    if (toothPart.Tooth.ToothNumber != toothNumber)
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    }
                    return;
                }
                // On implant pages every anchor pin is outlined in the unfocused colour.
                if (vobj is AnchorPin && !isAnchorPinPage)
                {
                    (vobj as AnchorPin).IsInOutliningView = true;
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    return;
                }
                // Safety-distance copies are outlined in the source's diffuse colour.
                if (vobj is ImplantPlanningSafetyDistanceObject || vobj is AnchorPinSafetyDistanceObject)
                {
                    (vobj as ImplantPlanningToothPart).IsInOutliningView = true;
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(originalObject.ColorDiffuse);
                    return;
                }
                // Sleeve references under an anchor pin are greyed when the pin is not the focused
                // one. Otherwise they take the pin's manufacturer colour, or the configured
                // outline colour when that is Color.Empty. A parent that is not an AnchorPin
                // leaves the copy unchanged.
                if (toothPart.PartType == ToothPartType.ReferenceForSleeve && toothPart.ChildObjectParent != null)
                {
                    AnchorPin anchorPin = toothPart.ChildObjectParent as AnchorPin;
                    if (anchorPin != null && ImplantPlanningHelper.AnchorPins.IndexOf(anchorPin) != toothNumber)
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                        return;
                    }
                    if (anchorPin != null)
                    {
                        Color color = ((anchorPin.ManufacturerColor != Color.Empty) ? anchorPin.ManufacturerColor : DentalData.Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor"));
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(color);
                        return;
                    }
                }
                else
                {
                    // A sleeve takes its reference colour when one is specified, and the
                    // configured outline colour otherwise.
                    if (toothPart.PartType == ToothPartType.Sleeve)
                    {
                        Color color = (toothPart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColorSpecified ? toothPart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor.Value : DentalData.Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor"));
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(color);
                        return;
                    }
                    if (toothPart.PartType == ToothPartType.AntagonistInSecondaryViews)
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("Antagonist"));
                        return;
                    }
                    if (ToothPartTypeCollection.UseSpecialOutliningColorInSecondaryViews.Contains((vobj as ToothPart).PartType))
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningSpecialOutliningColorSecondaryViews"));
                        return;
                    }
                    if (toothPart.PartType == ToothPartType.SeparatedAntagonistMesh)
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningOutliningColorExtractedDualScanProsthesisMeshInReport"));
                        return;
                    }
                    // Parts of the focused tooth: abutments and titanium bases get their
                    // configured colours, and other parts keep theirs. Parts of any other tooth
                    // are greyed.
                    if (toothPart.Teeth.Any((Tooth t) => t.ToothNumber == toothNumber))
                    {
                        if (ToothPartTypeCollection.ImplantPlanningAbutments.Contains((vobj as ToothPart).PartType))
                        {
                            (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                            return;
                        }
                        if ((vobj as ToothPart).PartType == ToothPartType.TitanBase)
                        {
                            (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                            return;
                        }
                    }
                    else
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same rules as SetViewerObjectPropertiesForReportCrossSectionImage, except
        /// for implants. The focused implant is drawn filled, not outlined, and only implants of
        /// other teeth are outlined and greyed. GetCrossSectionImageAlongImplantAxis uses it.
        /// </summary>
        public void SetViewerObjectPropertiesForReportCrossSectionImage2(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPinPage)
        {
            if (vobj is DicomScan)
            {
                if (!(vobj as DicomScan).IsModeDisabled(VoxelationObject.VisualizationMode.CrossSectionalImagePanoramic))
                {
                    (vobj as DicomScan).VisualizationType = VoxelationObject.VisualizationMode.CrossSectionalImagePanoramic;
                }
                else if (Debugger.IsAttached)
                {
                    throw new Exception("This mode is not allowed for the dicom object right now!");
                }
            }
            if (vobj is ToothPart)
            {
                vobj.Opacity = 1.0;
                ToothPart toothPart = originalObject as ToothPart;
                if (isAnchorPinPage && toothPart is AnchorPin)
                {
                    (vobj as AnchorPin).IsInOutliningView = true;
                    if (ImplantPlanningHelper.AnchorPins.IndexOf(toothPart as AnchorPin) != toothNumber)
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    }
                    return;
                }
                if (vobj is PlanningImplant)
                {
                    (vobj as PlanningImplant).IsInOutliningView = false;
                    if (toothPart.Tooth.ToothNumber != toothNumber)
                    {
                        (vobj as PlanningImplant).IsInOutliningView = true;
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    }
                    return;
                }
                if (vobj is AnchorPin && !isAnchorPinPage)
                {
                    (vobj as AnchorPin).IsInOutliningView = true;
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    return;
                }
                if (vobj is ImplantPlanningSafetyDistanceObject || vobj is AnchorPinSafetyDistanceObject)
                {
                    (vobj as ImplantPlanningToothPart).IsInOutliningView = true;
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(originalObject.ColorDiffuse);
                    return;
                }
                if (toothPart.PartType == ToothPartType.ReferenceForSleeve && toothPart.ChildObjectParent != null)
                {
                    AnchorPin anchorPin = toothPart.ChildObjectParent as AnchorPin;
                    if (anchorPin != null && ImplantPlanningHelper.AnchorPins.IndexOf(anchorPin) != toothNumber)
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                        return;
                    }
                    if (anchorPin != null)
                    {
                        Color color = ((anchorPin.ManufacturerColor != Color.Empty) ? anchorPin.ManufacturerColor : DentalData.Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor"));
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(color);
                        return;
                    }
                }
                else
                {
                    if (toothPart.PartType == ToothPartType.Sleeve)
                    {
                        Color color = (toothPart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColorSpecified ? toothPart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor.Value : DentalData.Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor"));
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(color);
                        return;
                    }
                    if (toothPart.PartType == ToothPartType.AntagonistInSecondaryViews)
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("Antagonist"));
                        return;
                    }
                    if (ToothPartTypeCollection.UseSpecialOutliningColorInSecondaryViews.Contains((vobj as ToothPart).PartType))
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningSpecialOutliningColorSecondaryViews"));
                        return;
                    }
                    if (toothPart.PartType == ToothPartType.SeparatedAntagonistMesh)
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningOutliningColorExtractedDualScanProsthesisMeshInReport"));
                        return;
                    }
                    if (toothPart.Teeth.Any((Tooth t) => t.ToothNumber == toothNumber))
                    {
                        if (ToothPartTypeCollection.ImplantPlanningAbutments.Contains((vobj as ToothPart).PartType))
                        {
                            (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                            return;
                        }
                        if ((vobj as ToothPart).PartType == ToothPartType.TitanBase)
                        {
                            (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                            return;
                        }
                    }
                    else
                    {
                        (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    }
                }
            }
        }

        /// <summary>
        /// Styles copies for overview shots. DICOM copies switch to cross-sectional panoramic mode,
        /// following the same disabled-mode rule, and are otherwise left alone. Tooth parts become
        /// opaque.
        /// </summary>
        public void SetViewerObjectPropertiesForReportImplantOverviewImage(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPin)
        {
            if (vobj is DicomScan)
            {
                if (!(vobj as DicomScan).IsModeDisabled(VoxelationObject.VisualizationMode.CrossSectionalImagePanoramic))
                {
                    (vobj as DicomScan).VisualizationType = VoxelationObject.VisualizationMode.CrossSectionalImagePanoramic;
                }
                else if (Debugger.IsAttached)
                {
                    throw new Exception("This mode is not allowed for the dicom object right now!");
                }
                return;
            }
            if (vobj is ToothPart)
            {
                vobj.Opacity = 1.0;
                // Abutments and titanium bases drop their render effect and take a default
                // material and colour from the config, so they appear as solid surfaces.
                if (ToothPartTypeCollection.ImplantPlanningAbutments.Contains((vobj as ToothPart).PartType))
                {
                    vobj.SetRenderEffect(null);
                    (vobj as ToothPart).RenderMaterial_FreeformingAllowed = DentalBaseDotNet.RenderMaterial.GetDefaultRenderMaterial(DentalData.Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                }
                else if ((vobj as ToothPart).PartType == ToothPartType.TitanBase)
                {
                    vobj.SetRenderEffect(null);
                    (vobj as ToothPart).RenderMaterial_FreeformingAllowed = DentalBaseDotNet.RenderMaterial.GetDefaultRenderMaterial(DentalData.Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                }
            }
        }

        /// <summary>
        /// Tooth parts are styled as by the overview callback. DICOM copies are put in head mode
        /// without checking whether that mode is disabled.
        /// </summary>
        public void SetViewerObjectPropertiesForReportAnchorPinJawOverviewImage(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPin)
        {
            if (vobj is DicomScan)
            {
                (vobj as DicomScan).VisualizationType = VoxelationObject.VisualizationMode.Head;
            }
            else if (vobj is ToothPart)
            {
                vobj.Opacity = 1.0;
                if (ToothPartTypeCollection.ImplantPlanningAbutments.Contains((vobj as ToothPart).PartType))
                {
                    vobj.SetRenderEffect(null);
                    (vobj as ToothPart).RenderMaterial_FreeformingAllowed = DentalBaseDotNet.RenderMaterial.GetDefaultRenderMaterial(DentalData.Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                }
                else if ((vobj as ToothPart).PartType == ToothPartType.TitanBase)
                {
                    vobj.SetRenderEffect(null);
                    (vobj as ToothPart).RenderMaterial_FreeformingAllowed = DentalBaseDotNet.RenderMaterial.GetDefaultRenderMaterial(DentalData.Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                }
            }
        }

        /// <summary>
        /// Joins two slice lists, distal first. It drops the first distal image, then keeps at most
        /// 7 of the remaining distal images and at most 8 mesial images. Example: 10 distal and 6
        /// mesial give the original distal images 2 to 8, then all 6 mesial, 13 in total.
        /// RemoveAt(0) changes the caller's list and throws ArgumentOutOfRangeException when that
        /// list is empty.
        /// </summary>
        private List<CrossSectionImage> SelectImagesToDrawInReport(List<CrossSectionImage> imagesDistal, List<CrossSectionImage> imagesMesial)
        {
            List<CrossSectionImage> list = new List<CrossSectionImage>();
            imagesDistal.RemoveAt(0);
            if (imagesDistal.Count > 7)
            {
                for (int i = 0; i < 7; i++)
                {
                    list.Add(imagesDistal[i]);
                }
            }
            else
            {
                list.AddRange(imagesDistal);
            }
            if (imagesMesial.Count > 8)
            {
                for (int j = 0; j < 8; j++)
                {
                    list.Add(imagesMesial[j]);
                }
            }
            else
            {
                list.AddRange(imagesMesial);
            }
            return list;
        }

        /// <summary>
        /// An abutment counts as straight when its occlusal axis keeps its direction under the
        /// secondary-connection matrix, that is, when the axis minus its normalised image is almost
        /// zero. Example: an identity matrix and a unit axis give 0, so straight. The matrix must
        /// have a value, which GetImplantOverviewImage checks with HasValue first.
        /// </summary>
        private bool IsStraightAbutment(ImplantConfig abutmentConfig)
        {
            double difference = (abutmentConfig.SelectedAxisOcclusal - abutmentConfig.SelectedMatrixToSecondaryConnection.Value.MultDirMatrix(abutmentConfig.SelectedAxisOcclusal).GetNormalized()).Length;
            return difference.IsAlmostZero();
        }
    }
}
