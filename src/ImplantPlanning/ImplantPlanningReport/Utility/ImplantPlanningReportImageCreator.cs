/*
 * Renders the still images of an implant planning report: series of cross-section slices around an
 * implant or anchor pin, single slices and overviews of one implant or pin, and panoramic X-ray
 * images of the jaw with or without the planned parts. Each image method works out a world-space
 * frame as a corner (bottomLeft) plus a right and an up edge vector. It then calls GetHelpingScene
 * to fill a pooled offscreen scene with copies of chosen jaw objects, which a ViewerObjectDelegate
 * callback restyles. Rendering runs inside a using block on the object the returner factory makes
 * for that scene, where GenerateCrossSectionReportImage or its WithScale variant clips volume and
 * meshes at the frame's plane before drawing, while the panorama path maps mesh copies into a
 * panoramic DICOM view instead. Jaw, ParentScene, the X-ray threshold and the panorama width are
 * shared by all calls on one instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Media;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.MathUtils;
using DentalData;
using DentalData.ImplantPlanning;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Drawing.Color;
using Exception = System.Exception;
using Image = System.Drawing.Image;
using LineSegment = DentalBaseDotNet.LineSegment;
using Matrix4 = DentalBaseDotNet.Matrix4;
using OBox3 = DentalBaseDotNet.OBox3;
using Orientation = System.Windows.Controls.Orientation;
using Tooth = DentalData.Tooth;
using ToothPartType = DentalData.ToothPartType;
using Vec3 = DentalBaseDotNet.Vec3;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility
{
    /// <summary>
    /// Holds one jaw and the scene it is shown in for the life of the instance. The public methods
    /// read geometry, the ridge spline, jaw axes and DICOM scans from Jaw and draw into separate
    /// helping scenes, never into ParentScene itself.
    /// </summary>
    public class ImplantPlanningReportImageCreator
    {
        /// <summary>
        /// Read from the application settings once, when the instance is built, so later setting
        /// changes don't reach it. It is the distance in world units between neighbouring slices in
        /// GetCrossSectionReportImagesOneDirection; GetCrossSectionReportImages takes its own
        /// stepSize argument instead.
        /// </summary>
        private double STEP_SIZE = ApplicationSettingsProviderImplantPlanning.Instance.StepSizeInReportCrosssectionalImages;
        /// <summary>
        /// Contour width in millimetres for copied meshes. GetHelpingScene turns it into pixels at
        /// DPI: 0.3 mm at 300 dpi is about 3.5 pixels before the helper's rounding, and a result of
        /// 0 is raised to 1.
        /// </summary>
        private const float INTERSECTION_LINE_WIDTH = 0.3f;

        /// <summary>
        /// Set once in the constructor from the jaw's current X-ray threshold, or -100 when the jaw
        /// has no DICOM settings; both panorama methods pass it as the X-ray black level.
        /// </summary>
        private float PANORAMA_IMAGE_THRESHOLD;
        /// <summary>
        /// Width in millimetres of the panorama images. The overload that takes a width overwrites
        /// this field, so the new width stays in effect for every later panorama call on this
        /// instance, including the parameterless ones.
        /// </summary>
        private int XRAY_PANORAMA_REPORT_IMAGE_HORIZONTAL_WIDTH = 190;
        private const int XRAY_PANORAMA_REPORT_IMAGE_DPI = 300;

        /// <summary>
        /// Sign factors: +1 keeps a vector, -1 reverses it. They pick the stepping side of a slice
        /// series and also flip axes for upper-jaw parts.
        /// </summary>
        private const int IN_TANGENT_DIRECTION = 1;
        private const int AGAINST_TANGENT_DIRECTION = -1;
        /// <summary>
        /// Resolution for all renders, labels and legends. A 30 mm wide image at 300 dpi comes out
        /// about 354 pixels wide (30 / 25.4 × 300), subject to the rounding in
        /// ReportImageGeneratorHelper.sizeInPixel.
        /// </summary>
        private const double DPI = 300.0;

        //Avoid image issue. See https://support.microsoft.com/en-us/kb/955047
        //There is no guaranteed maximum image size, but here is some data from a 
        //post from Microsoft blog (http://blogs.msdn.com/oldnewthing/archive/2008/02/28/7870150.aspx)         
        private const int MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION = (16384);

        /// <summary>
        /// Source of every part list, DICOM scan, ridge spline and jaw axis used here; fixed by the
        /// constructor.
        /// </summary>
        public Jaw Jaw { get; private set; }
        /// <summary>
        /// Passed to GetHelpingScene, which returns null when it is null, so no helping scene can
        /// be built without it.
        /// </summary>
        public Scene ParentScene { get; private set; }

        /// <summary>
        /// Supplies pooled offscreen scenes and the CancellationPending flag that stops a running
        /// slice series.
        /// </summary>
        private readonly OffscreenScenesManager _offscreenScenesManager;
        /// <summary>
        /// Taken from the manager once in the constructor; each helping scene is wrapped in a using
        /// block on the disposable object it makes for that scene.
        /// </summary>
        private readonly Func<Scene, OffscreenSceneReturner> _offscreenSceneReturnerFactory;

        private Func<Scene, OffscreenSceneReturner> OffscreenSceneReturnerFactory
        {
            get { return _offscreenSceneReturnerFactory; }
        }

        /// <summary>
        /// Signature of the styling callbacks. GetHelpingScene calls it once per copied object,
        /// after copying transform, material and opacity, with the copy, the object it came from
        /// and its toothNumber argument; when isAnchorPinPage is true the cross-section callbacks
        /// compare that number with anchor pin indexes rather than tooth numbers.
        /// </summary>
        public delegate void ViewerObjectDelegate(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPinPage);

        /// <summary>
        /// The manager must be non-null, since its returner factory is fetched here.
        /// </summary>
        public ImplantPlanningReportImageCreator(Jaw jaw, Scene scene, OffscreenScenesManager offscreenScenesManager)
        {
            Jaw = jaw;
            ParentScene = scene;
            _offscreenScenesManager = offscreenScenesManager;
            _offscreenSceneReturnerFactory = offscreenScenesManager.GetReturnerFactory();

            // Only the threshold depends on the jaw's DICOM settings here; GetHelpingScene reads
            // Jaw.DicomDataSettings again when it copies a DICOM object.
            if (jaw.DicomDataSettings != null)
                PANORAMA_IMAGE_THRESHOLD = (float)jaw.DicomDataSettings.CurrentXRayThreshold;
            else
                PANORAMA_IMAGE_THRESHOLD = -100;
        }

        /// <summary>
        /// Builds two slice series around one implant, each with imagesCountInOneDirection images.
        /// The first uses frames that contain the ridge tangent and the implant axis, stepped
        /// across the ridge and labelled mesial/distal; the second uses frames across the ridge,
        /// stepped along it and labelled with the palatal or lingual and labial or buccal sides.
        /// The returned collection holds the first series followed by the second, 2 × count images
        /// in total.
        /// </summary>
        public ObservableCollection<CrossSectionImage> GetCrossSectionImagesForImplant(IImplantInformation implant, int imagesCountInOneDirection = 5)          
        {
            // Output parameters of GetNearestRenderPoint: the spline segment and the render point
            // in it that lie closest to the implant centre.
            int segment = 0, bestPointInRenderpoint = 0;

            //up becomes set by that so that the plane defined by x and up is parallel to the spline "line"
            Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(implant.ImplantCenter, ref segment, ref bestPointInRenderpoint);
            // Unit tangent of the ridge spline at that render point; it fixes the orientation of
            // both frames.
            Vec3 tangent = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(segment, bestPointInRenderpoint).GetNormalized();
            // Upper-jaw teeth get -1 so the frame's up edge is reversed; a tooth whose IsUpper is
            // null counts as lower. The cast requires the implant to be a ToothPart.
            var ia = ((ToothPart)implant).Tooth.IsUpper.GetValueOrDefault() ? AGAINST_TANGENT_DIRECTION : IN_TANGENT_DIRECTION;
            // 40 world units long, which becomes the frame height. Requires the implant to be a
            // PlanningImplant.
            Vec3 up = ((PlanningImplant)implant).AxisUp * 40.0 * ia;

            // Plane through the implant centre with the implant axis as normal; projecting the
            // tangent onto it removes the part along the axis, so x is perpendicular to up even
            // when the implant is tilted.
            var plane = new CPlane(up, implant.ImplantCenter);
            Vec3 x = plane.projectVector(tangent).GetNormalized();
            // The first frame is 30 wide and 40 high.
            x = x * 30.0;
            // Moves the corner back by half of each edge so the frame is centred on the implant:
            // with the centre at the origin, up = (0,0,40) and x = (30,0,0), bottomLeft is
            // (-15,0,-20).
            Vec3 bottomLeft = implant.ImplantCenter - (up + x) * 0.5;


            //Cross-sections orthogonal...
            Vec3 z = tangent.Cross(up.GetNormalized()) * 30.0;
            // The second frame has the same height but a 30-long edge z perpendicular to both the
            // tangent and the implant axis, and is centred the same way.
            Vec3 bottomLeftOrtho = implant.ImplantCenter - (up + z) * 0.5;
           
            // Objects copied into the helping scene: all parts of the report's cross-section
            // types, the first DICOM scan if there is one, and the implant axis objects when the
            // setting asks for them.
            List<ViewerObject> visibleObjects = new List<ViewerObject>(Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport).ConvertAll<ViewerObject>(t => t));
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }
            if (ApplicationSettingsProviderImplantPlanning.Instance.DisplayImplantAxesInReportCrosssectionalImages)
            {
                // GetHelpingScene keeps only the axis objects whose parent implant has the tooth
                // number passed to it, so other implants' axes are dropped.
                visibleObjects.AddRange(Jaw.ImplantPlanningData.ImplantDirectionObjects.Values);
            }

            List<CrossSectionImage> imagesDistal = new List<CrossSectionImage>();
            List<CrossSectionImage> imagesMesial = new List<CrossSectionImage>();

            // Styled by SetViewerObjectPropertiesForReportCrossSectionImage: the implant with this
            // tooth number keeps its colour, while other implants and unrelated parts get the
            // unfocused colour.
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), implant.ToothNumber);
            using (var disposable = OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                // Added after the helping scene exists and inside the using block, so the bone
                // level belongs to this scene only.
                if (ApplicationSettingsProviderImplantPlanning.Instance.DisplayBoneLevelInReportCrosssectionalImages)
                {
                    //add bone level representation to helpingScene
                    ImplantPlanningHelper.AddBoneLevelVisualisation(helpingScene, implant as PlanningImplant, true);
                }

                //Images on different directions are stored in different Lists, cause they need to be drawn in different order (for sorting in reports)
                imagesDistal = GetCrossSectionReportImagesOneDirection(implant, helpingScene, IN_TANGENT_DIRECTION, bottomLeft, x, up, x.Cross(up).GetNormalized(), true, imagesCountInOneDirection);
                // The argument after up is the frame's normal, so every image of a series is a
                // parallel slice offset along that normal; both series are built before the using
                // block ends, while the helping scene is still held.
                imagesMesial = GetCrossSectionReportImagesOneDirection(implant, helpingScene, AGAINST_TANGENT_DIRECTION, bottomLeftOrtho, z, up, z.Cross(up).GetNormalized(), false, imagesCountInOneDirection);

                var imagesToDraw = new List<CrossSectionImage>();
                imagesToDraw.AddRange(imagesDistal);
                imagesToDraw.AddRange(imagesMesial);

                return new ObservableCollection<CrossSectionImage>(imagesToDraw);
            }
        }

        /// <summary>
        /// Builds two slice series for an anchor pin, five images each by default. Both frames have
        /// the reversed pin axis as their up edge and are centred on the pin's bounding box; the
        /// first uses a 20-long edge perpendicular to the jaw's top axis and the pin, the second a
        /// 20-long edge perpendicular to the pin and to that first edge. implantInfo is null for
        /// both, so the images carry no side labels and each step writes its frame to the session
        /// log.
        /// </summary>
        public ObservableCollection<CrossSectionImage> GetCrossSectionImagesForAnchorPin(AnchorPin pin)
        {
            double length = 0.0;
            OBox3 bb = new OBox3();
            bb.ExtendBy(pin.BoundingBoxO, false);
            length = pin.LengthCalculated + 2;
            
            // Up edge: reversed pin axis, (length + 2) × 1.2 long; a pin of length 10 gives 12 ×
            // 1.2 = 14.4 units.
            var direction = pin.AxisUp * length * 1.2 * AGAINST_TANGENT_DIRECTION;

            //z-up for the left-right cross-sections images
            Vec3 z = Jaw.ImplantPlanningData.JawAxisTop;
            // Perpendicular to both the jaw's top axis and the pin; only its direction is used.
            z = z.Cross(direction);
            // bottomLeft here holds an edge vector, not a corner: 20 units opposite z, used as the
            // right edge of the first frame.
            Vec3 bottomLeft = -z.GetNormalized() * 20.0;
            // Corner of the first frame, centred on the bounding box like the second.
            Vec3 zbottomLeft = bb.Center - (bottomLeft * 0.5 + direction * 0.5); 

            int segment = 0, bestPointInRenderpoint = 0;
            Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(pin.GetCenter(), ref segment, ref bestPointInRenderpoint);
            var tangent = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(segment, bestPointInRenderpoint);
            tangent.GetNormalized();
            //x must be orthogonal to z so that the x-z-plane is parallel to the jawline; 
            //then the up-z-plane has to be orthogonal to the jawline by being orthogonal to z and x
            //===> results to the defintion of the up vector as to be ortogonal to z and x => up = z x x
            z = direction.Cross(bottomLeft);
            Vec3 x = z.GetNormalized() * 20.0;
            Vec3 xBottomLeft = bb.Center - (direction * 0.5 + x * 0.5); //used bb center instead of anchorpin center to handle mirror cases in link mode

            List<ViewerObject> visibleObjects = new List<ViewerObject>(Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport).ConvertAll<ViewerObject>(t => t));
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }

            // The pin's index in ImplantPlanningHelper.AnchorPins goes in as toothNumber with
            // IsAnchorPin true, so the styling callback keeps this pin's colour and gives other
            // pins the unfocused colour by comparing indexes.
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), ImplantPlanningHelper.AnchorPins.IndexOf(pin), true);
            using (var disposable = OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                //Images on different directions are stored in different Lists, cause they need to be drawn in different order (for sorting in reports)
                List<CrossSectionImage> imagesDistal = GetCrossSectionReportImagesOneDirection(null, helpingScene, IN_TANGENT_DIRECTION, zbottomLeft, bottomLeft, direction, bottomLeft.Cross(direction).GetNormalized());
                // orth is true here, but label lookup is skipped because implantInfo is null.
                List<CrossSectionImage> imagesMesial = GetCrossSectionReportImagesOneDirection(null, helpingScene, AGAINST_TANGENT_DIRECTION, xBottomLeft, x, direction, x.Cross(direction).GetNormalized(), true);

                var imagesToDraw = new List<CrossSectionImage>();
                imagesToDraw.AddRange(imagesDistal);
                imagesToDraw.AddRange(imagesMesial);

                return new ObservableCollection<CrossSectionImage>(imagesToDraw);
            }
        }
        
        /// <summary>
        /// Renders one side view of an implant together with its abutment and titanium base
        /// cylinder when they are configured; only that tooth's parts and non-tooth objects of the
        /// overview types are copied. Height follows the combined bounding box, width is the
        /// implant diameter plus 6, and the horizontal edge follows the abutment's angulation for
        /// angled abutments or the implant's asymmetric axis otherwise.
        /// </summary>
        public Image GetImplantOverviewImage(PlanningImplant pimp, bool flipIfUpperJaw)
        {
            double length = 0.0;
            OBox3 bb = new OBox3();

            // Frame height: the diagonal of the box around the implant and whichever of abutment
            // and titanium base cylinder are configured; with neither, the implant length plus 2.
            if (pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.ImplantPartAbutment) != null && pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.ConnectionTitanBaseCylinder) != null)
            {
                bb.ExtendBy(pimp.BoundingBoxO, false);
                bb.ExtendBy(pimp.Tooth[ToothPartType.ImplantPartAbutment].BoundingBoxO, false);
                bb.ExtendBy(pimp.Tooth[ToothPartType.ConnectionTitanBaseCylinder].BoundingBoxO, false);
                length = bb.Diagonal.Length;
            }
            else if (pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.ImplantPartAbutment) != null)
            {
                bb.ExtendBy(pimp.BoundingBoxO, false);
                bb.ExtendBy(pimp.Tooth[ToothPartType.ImplantPartAbutment].BoundingBoxO, false);
                length = bb.Diagonal.Length;
            }
            else if (pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.ConnectionTitanBaseCylinder) != null)
            {
                bb.ExtendBy(pimp.BoundingBoxO, false);
                bb.ExtendBy(pimp.Tooth[ToothPartType.ConnectionTitanBaseCylinder].BoundingBoxO, false);
                length = bb.Diagonal.Length;
            }
            else
            {
                bb.ExtendBy(pimp.BoundingBoxO, false);
                length = pimp.LengthCalculated + 2;
            }

            // Upside down only when the tooth is upper and the caller asks to flip; IsUpper null
            // counts as lower.
            int direction = pimp.Tooth.IsUpper.GetValueOrDefault() && flipIfUpperJaw ? AGAINST_TANGENT_DIRECTION : IN_TANGENT_DIRECTION;
            var yup = pimp.AxisUp * length * direction;

            var conf = pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.ImplantPartAbutment);
            Vec3 x;
            // Angled abutment: the horizontal edge follows the abutment's occlusal axis after its
            // secondary-connection matrix, so the image shows the tilt. IsStraightAbutment is
            // reached only after the matrix is known to be non-null, which it needs because it
            // reads .Value.
            if (conf != null && conf.SelectedMatrixToSecondaryConnection != null && !IsStraightAbutment(conf))
            {
                // Occlusal axis carried through the connection matrix and then through the
                // implant's file-load matrix; .Value throws InvalidOperationException if the
                // implant has no such matrix.
                var axis = conf.SelectedMatrixToSecondaryConnection.Value.MultDirMatrix(conf.SelectedAxisOcclusal);
                axis = pimp.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").Value.MultDirMatrix(axis);

                //exclude tooth length, cause we can see it from implant radius
                var plane = new CPlane(pimp.AxisUp.GetNormalized(), pimp.GetCenter());
                Vec3 pX = plane.projectVector(axis);

                // Width = diameter + 6: an implant of diameter 4 gives a 10-unit-wide frame.
                x = pX.GetNormalized() * (pimp.DiameterCalculated + 6);
            }
            else
            {
                // Straight or no abutment: the implant config's asymmetric axis is rotated by the
                // reference rotation offset about the implant axis, mapped to world space through
                // the file-load matrix (identity if absent) and MatrixToWorld, and x is taken
                // perpendicular to it and to yup.
                Matrix4 transform = Matrix4.Rotation(pimp.AxisUp, pimp.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedReferenceRotationOffset); 
                var xup = (pimp.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").GetValueOrDefault(Matrix4.Identity) * pimp.MatrixToWorld * transform).MultDirMatrix(pimp.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedAxisAsymmetric).GetNormalized();
                x = xup.Cross(yup).GetNormalized() * (pimp.DiameterCalculated + 6);
            }
            // Corner that centres the frame on the combined bounding box.
            Vec3 bottomLeft = bb.Center - (x * 0.5 + yup * 0.5);

            List<ViewerObject> visibleObjects = new List<ViewerObject>(Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnOverviewImageInReport).ConvertAll<ViewerObject>(t => t));
            // Selects tooth parts of other teeth; objects that aren't ToothParts stay. The query
            // is lazy and is evaluated by Except below, against the unchanged list.
            IEnumerable<ViewerObject> objectsToRemove = visibleObjects.Where(t => t is ToothPart && (t as ToothPart).Tooth.ToothNumber != pimp.ToothNumber);

            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects.Except(objectsToRemove).ToList(), SetViewerObjectPropertiesForReportImplantOverviewImage, Config.ColorParams.GetColor("ImplantPlanningReportImplantOverviewImageBackground", Color.Black), pimp.ToothNumber);
            using (var disposable = OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                //Test Arrow
                if (flipIfUpperJaw)
                {
                    // Arrow through the implant centre along x, from −10x to +10x, built in the
                    // helping scene only when flipping is requested.
                    new ArrowObject(helpingScene, new LineSegment((pimp.GetCenter() - x * 10), (pimp.GetCenter() + x * 10))) { DrawStyle3D = DrawStyle3D.Flat };
                }

                return GenerateCrossSectionReportImage(helpingScene, 30, DPI, bottomLeft, x, yup);
            }
        }

        /// <summary>
        /// Draws a 100 × 100 unit view of the jaw around one anchor pin, with all anchor pin meshes
        /// and the first DICOM scan in head-scan mode, the pin's index text and a red wireframe box
        /// around the pin.
        /// </summary>
        public Image GetAnchorPinJawOverviewImage(AnchorPin pin)
        {
            // Only anchor pin meshes and the scan are copied; implants and other parts are left
            // out.
            List<ViewerObject> visibleObjects = new List<ViewerObject>(Jaw.AllPartsOfTypes(ToothPartType.AnchorPinMesh).ConvertAll<ViewerObject>(t => t));
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }

            // 0 as toothNumber: the jaw overview callback doesn't use it.
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportAnchorPinJawOverviewImage, Config.ColorParams.GetColor("ImplantPlanningReportImplantOverviewImageBackground", Color.Black), 0);

            using (var disposable = OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                // Label placed 8 units along the jaw's left axis from the pin centre, at font size
                // 7.
                var textObject = new ViewerObjectDescriptionObject(helpingScene, pin, pin.PinIndexWithArrow, pin.PinIndexWithArrow, pin.GetCenter() + Jaw.ImplantPlanningData.JawAxisLeft * 8);
                textObject.FontSize = 7;

                var box = new BoxObject(helpingScene);
                box.SerializationDisabled = true;
                box.SetColorDiffuseAndSpecular(Color.Red);
                box.Wireframe = true;
                box.LineThickness = 2;
                box.DrawStyle3D = DrawStyle3D.Flat;
                helpingScene.AddObject(box);
                // The pin's box in the jaw's top/left axes, 1.5 times larger, assigned after the
                // box is added to the scene.
                box.Box = pin.GetBoundingBoxO_XY(Jaw.ImplantPlanningData.JawAxisTop, Jaw.ImplantPlanningData.JawAxisLeft).GetScaled(1.5);

                Vec3 bottomLeft = pin.GetCenter(); //up/right/bottomLeft values are set to draw image of 10 cm x 10 cm (100mm x 100mm) – like a box facing towards you 
                bottomLeft = bottomLeft - Jaw.ImplantPlanningData.JawAxisLeft * 50 - Jaw.ImplantPlanningData.JawAxisTop * 50;
                // Shifted 100 units along the jaw's front axis, so the frame's plane lies in front
                // of the pin; the clip plane set in GenerateCrossSectionReportImage passes through
                // this corner.
                bottomLeft = bottomLeft + Jaw.ImplantPlanningData.JawAxisFront * 100;

                return GenerateCrossSectionReportImage(helpingScene, 30, DPI, bottomLeft, Jaw.ImplantPlanningData.JawAxisLeft * 100, Jaw.ImplantPlanningData.JawAxisTop * 100);
            }          
        }

        /// <summary>
        /// Side view of a single anchor pin with nothing else in the scene: the up edge is the
        /// reversed pin axis, (length + 2) long, and the 6-unit horizontal edge is perpendicular to
        /// the pin and to its fixation config's asymmetric axis.
        /// </summary>
        public Image GetAnchorPinOverviewImage(AnchorPin pin, bool flipIfUpperJaw)
        {
            double length = 0.0;
            OBox3 bb = new OBox3();
            bb.ExtendBy(pin.BoundingBoxO, false);
            length = pin.LengthCalculated + 2.0;

            Vec3 direction = -pin.AxisUp * length;
            double configOffset = pin.ArtificialTooth.ImplantConfigs.FixationConfig.SelectedReferenceRotationOffset;
            // A NaN offset is treated as no rotation, so the rotation matrix stays finite.
            if (double.IsNaN(configOffset))
            {
                configOffset = 0.0;
            }

            // Asymmetric axis turned about the pin axis by the reference offset before it sets the
            // image's horizontal direction.
            Vec3 asymmetricAxis = Matrix4.Rotation(pin.AxisUp, configOffset) * pin.ArtificialTooth.ImplantConfigs.FixationConfig.SelectedAxisAsymmetric;

            Vec3 x = asymmetricAxis.Cross(direction).GetNormalized() * 6d;
            Vec3 bottomLeft = bb.Center - (x * 0.5 + direction * 0.5);

            // Only the pin is copied; its index and IsAnchorPin true reach the overview callback,
            // which doesn't use them.
            Scene helpingScene = GetHelpingScene(ParentScene, new List<ViewerObject> { pin }, SetViewerObjectPropertiesForReportImplantOverviewImage, Config.ColorParams.GetColor("ImplantPlanningReportImplantOverviewImageBackground", Color.Black), ImplantPlanningHelper.AnchorPins.IndexOf(pin), true);
            using (var disposable = OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                return GenerateCrossSectionReportImage(helpingScene, 30, DPI, bottomLeft, x, direction);
            }
        }

        /// <summary>
        /// Without a DICOM scan img stays null, and the OpgImage is still returned with its
        /// caption.
        /// </summary>
        public OpgImage GetXRayPanoramaImageWithoutImplants()
        {
            Image img = null;
            if (Jaw.DicomHeadScans.Any() && Jaw.DicomHeadScans[0] != null)
                img = GenerateXRayPanoramaReportImage(ParentScene, Jaw.DicomHeadScans[0], null, XRAY_PANORAMA_REPORT_IMAGE_HORIZONTAL_WIDTH, DPI, PANORAMA_IMAGE_THRESHOLD, 1f, Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve, Jaw.ImplantPlanningData.JawAxisTop, Jaw.ImplantPlanningData.PanoramaThickness);

            return new OpgImage(img, Config.Translation["ImplantPlanningReport.OpgImageWithoutImplants"]);
        }

        /// <summary>
        /// Sets the width for this call and for all later panorama calls on this instance.
        /// </summary>
        public OpgImage GetXRayPanoramaImageWithoutImplants(int horizontalWidthInMm)
        {
            XRAY_PANORAMA_REPORT_IMAGE_HORIZONTAL_WIDTH = horizontalWidthInMm;
            return GetXRayPanoramaImageWithoutImplants();
        }

        /// <summary>
        /// Adds the parts of the report's panorama types, mapped into the panoramic view, and a
        /// distortion warning on a second caption line.
        /// </summary>
        public OpgImage GetXRayPanoramaImageWithImplants()
        {
            Image img = null;
            if (Jaw.DicomHeadScans.Any() && Jaw.DicomHeadScans[0]!= null)
                img = GenerateXRayPanoramaReportImage(ParentScene, Jaw.DicomHeadScans[0], Jaw.AllPartsOfType(ToothPartTypeCollection.DrawnOnXRayPanoramaScreenshotInReport).OfType<ViewerObject>().ToList(), XRAY_PANORAMA_REPORT_IMAGE_HORIZONTAL_WIDTH, DPI, PANORAMA_IMAGE_THRESHOLD, 1f, Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve, Jaw.ImplantPlanningData.JawAxisTop, Jaw.ImplantPlanningData.PanoramaThickness);

            return new OpgImage(img, Config.Translation["ImplantPlanningReport.OpgImageWithImplants"] + Environment.NewLine + Config.Translation["ImplantPlanningReport.PanoramicDistortionWarningText"]);
        }

        /// <summary>
        /// Renders numberOfImages slices across the jaw ridge near an implant, stepped along the
        /// ridge tangent by stepSize, each with a horizontal and a vertical legend. The frame is 30
        /// wide and 40 high, with up taken from the jaw's top axis rather than the implant axis, so
        /// every slice is upright in jaw coordinates.
        /// </summary>
        public ObservableCollection<CrossSectionImage> GetCrossSectionReportImages(IImplantInformation implantInfo, int numberOfImages, double stepSize)
        {
            ObservableCollection<CrossSectionImage> images = new ObservableCollection<CrossSectionImage>();
            
            int segment = 0;
            int bestPointInRenderpoint = 0;
            Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(implantInfo.ImplantCenter, ref segment, ref bestPointInRenderpoint);
            // A negative QuadrantCoefficient reverses the stepping direction.
            Vec3 dir = Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(segment, bestPointInRenderpoint).GetNormalized() * implantInfo.QuadrantCoefficient;

            Vec3 up = Jaw.ImplantPlanningData.JawAxisTop * 40;
            //x must be orthogonal to dir so that the x-dir-plane is parallel to the jawline; 
            //then the up-z-plane has to be orthogonal to the jawline by being orthogonal to z and x
            //===> results to the defintion of the up vector as to be ortogonal to z and x => up = dir x x
            Vec3 x = dir.Cross(up).GetNormalized() * 30.0;
            Vec3 bottomLeft = implantInfo.ImplantCenter - (up + x) * 0.5;

            // Half the span from the first to the last image, in world units and computed in
            // floating point: 5 images at step 0.5 give 1. Both x and bottomLeft start that far
            // back along dir and move forward by stepSize for each image.
            double shiftInNumberOfIntervals = (numberOfImages - 1) * stepSize / 2;
            x = x - dir * shiftInNumberOfIntervals;
            bottomLeft = bottomLeft - dir * shiftInNumberOfIntervals;

            List<ViewerObject> visibleObjects = new List<ViewerObject>(Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport).ConvertAll<ViewerObject>(t => t));
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }

            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), implantInfo.ToothNumber);
            using (OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                // With numberOfImages of 0 or less the loop doesn't run and an empty collection is
                // returned.
                for (int i = 0; i < numberOfImages; i++)
                {
                    Image usableImage = GenerateCrossSectionReportImage(helpingScene, 30, DPI, bottomLeft, x, up);
                    // Legends use the world lengths of the edges, so their scales match each
                    // frame's size.
                    usableImage = ReportImageGeneratorHelper.AddLegend(usableImage, x.Length, DPI, Orientation.Horizontal);
                    usableImage = ReportImageGeneratorHelper.AddLegend(usableImage, up.Length, DPI, Orientation.Vertical);

                    Brush borderColor = Brushes.Blue;
                    // The stored offset is -shiftInNumberOfIntervals. Red means before the center,
                    // green after it, and blue only an offset of exactly 0. With 5 images at step
                    // 0.5 the offsets are -1, -0.5, 0, 0.5 and 1, so the middle one is blue. With
                    // 4 images at step 1 they are -1.5, -0.5, 0.5 and 1.5, so none is blue.
                    if (-shiftInNumberOfIntervals < 0)
                    {
                        borderColor = Brushes.Red;
                    }
                    else if (-shiftInNumberOfIntervals > 0)
                    {
                        borderColor = Brushes.Green;
                    }

                    images.Add(new CrossSectionImage(usableImage, -shiftInNumberOfIntervals, borderColor));
                    // Moves the frame forward by one step and lowers the shift by the same amount,
                    // so the stored offset rises by stepSize per image.
                    x += dir * stepSize; 
                    bottomLeft += dir * stepSize;
                    shiftInNumberOfIntervals = shiftInNumberOfIntervals - stepSize;
                }
                return images;
            }
        }

        /// <summary>
        /// Renders one slice perpendicular to the implant axis through the centre of its bounding
        /// box, about 20 units per edge, with a scale bar. The second styling callback leaves the
        /// focused implant out of outlining view.
        /// </summary>
        public Image GetCrossSectionImageAlongImplantAxis(PlanningImplant pimp)
        {
            OBox3 bb = new OBox3();
            bb.ExtendBy(pimp.BoundingBoxO, false);
            double length = pimp.LengthCalculated;
            var isUpper = pimp.Tooth.IsUpper;
            // Here upper jaws get +1 and lower jaws -1 (null counts as lower), the reverse of the
            // other methods, so the left edge is flipped for lower-jaw implants.
            var direction = isUpper.GetValueOrDefault() ? 1 : AGAINST_TANGENT_DIRECTION;
            var plane = new CPlane(pimp.AxisUp, pimp.GetCenter());
            // The projection is scaled without normalizing, so each edge is 20 times the length of
            // the projected axis: shorter when the implant tilts toward that jaw axis.
            Vec3 z = plane.projectVector(Jaw.ImplantPlanningData.JawAxisFront) * 20.0;
            Vec3 x = plane.projectVector(Jaw.ImplantPlanningData.JawAxisLeft) * 20.0 * direction;
            Vec3 bottomLeft = bb.Center - (x * 0.5 + z * 0.5);

            List<ViewerObject> visibleObjects = new List<ViewerObject>(Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport).ConvertAll<ViewerObject>(t => t));
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }

            // SetViewerObjectPropertiesForReportCrossSectionImage2 keeps the implant with this
            // tooth number in its own colour and out of outlining view.
            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage2, Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), pimp.ToothNumber);
            using (var disposable = OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                return GenerateCrossSectionReportImageWithScale(helpingScene, 30, DPI, bottomLeft, x, z);
            }
        }
        
        /// <summary>
        /// Same slice plane as GetCrossSectionImageAlongImplantAxis, but 60 units per edge, without
        /// the scale settings, and with the tooth number text and a red wireframe box drawn around
        /// the implant.
        /// </summary>
        public Image GetCrossSectionOverviewImage(PlanningImplant pimp)
        {
            OBox3 bb = new OBox3();
            bb.ExtendBy(pimp.BoundingBoxO, false);
            double length = pimp.LengthCalculated;
            var plane = new CPlane(pimp.AxisUp, pimp.GetCenter());

            var isUpper = pimp.Tooth.IsUpper;
            var direction = isUpper.GetValueOrDefault(false) ? 1 : AGAINST_TANGENT_DIRECTION;

            Vec3 z = plane.projectVector(Jaw.ImplantPlanningData.JawAxisFront) * 60.0;
            Vec3 x = plane.projectVector(Jaw.ImplantPlanningData.JawAxisLeft) * 60.0 * direction;
            Vec3 bottomLeft = bb.Center - (x * 0.5 + z * 0.5);

            List<ViewerObject> visibleObjects = new List<ViewerObject>(Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport).ConvertAll<ViewerObject>(t => t));
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }

            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), pimp.ToothNumber);
            using (var disposable = OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                // Label 8 units along the jaw's left axis from the implant centre, at font size 7.
                var textObject = new ViewerObjectDescriptionObject(helpingScene, pimp, pimp.ToothNumberStringForDisplay, pimp.ToothNumberStringForDisplay, (pimp.GetCenter() + Jaw.ImplantPlanningData.JawAxisLeft * 8));
                textObject.FontSize = 7;

                var box = new BoxObject(helpingScene);
                box.SerializationDisabled = true;
                box.SetColorDiffuseAndSpecular(Color.Red);
                box.Wireframe = true;
                box.LineThickness = 2;
                box.DrawStyle3D = DrawStyle3D.Flat;
                helpingScene.AddObject(box);
                // The implant's box in the axis/x frame, 1.5 times larger, assigned after the box
                // is added to the scene.
                box.Box = pimp.GetBoundingBoxO_XY(pimp.AxisUp, x).GetScaled(1.5);

                return GenerateCrossSectionReportImage(helpingScene, 30, DPI, bottomLeft, x, z);
            }            
        }

        /// <summary>
        /// One slice in the first frame of GetCrossSectionImagesForAnchorPin, with a longer up edge
        /// and a scale bar, plus a label and a stretched red box for every fixture alignment aid on
        /// the same jaw.
        /// </summary>
        public Image GetCrossSectionImageAlongAnchorPinAxis(AnchorPin pin)
        {
            double length = 0.0;
            OBox3 bb = new OBox3();
            bb.ExtendBy(pin.BoundingBoxO, false);
            length = pin.LengthCalculated + 2;

            // (length + 2) × 1.7: a pin of length 10 gives 20.4 units, longer than the 14.4 of the
            // slice series.
            var direction = pin.AxisUp * length * 1.7 * AGAINST_TANGENT_DIRECTION;

            //z-up for the left-right cross-sections images
            Vec3 z = Jaw.ImplantPlanningData.JawAxisTop;
            z = z.Cross(direction);
            Vec3 bottomLeft = -z.GetNormalized() * 20.0;
            Vec3 zbottomLeft = bb.Center - (bottomLeft * 0.5 + direction * 0.5); //used bb center instead of anchorpin center to handle mirror cases in link mode

            List<ViewerObject> visibleObjects = new List<ViewerObject>(Jaw.AllPartsOfTypes(ToothPartTypeCollection.DrawnOnCrossSectionScreenshotInReport).ConvertAll<ViewerObject>(t => t));
            if (Jaw.DicomHeadScans.Any())
            {
                visibleObjects.Add(Jaw.DicomHeadScans[0]);
            }

            Scene helpingScene = GetHelpingScene(ParentScene, visibleObjects, SetViewerObjectPropertiesForReportCrossSectionImage, Config.ColorParams.GetColor("ImplantPlanningReportCrossSectionImageBackground", Color.Black), ImplantPlanningHelper.AnchorPins.IndexOf(pin), true);
            using (var disposable = OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                //Labels for transversal cross section image in secondary views
                foreach (var secondaryPin in Jaw.AllPartsOfType(ToothPartType.ImplantPartFixtureAlignmentAid))
                {
                    // Skips aids on the other jaw. IsUpper and IsLower are read with .Value, so
                    // both must be set on the pin and on every aid.
                    if (pin.IsUpper.Value && !secondaryPin.IsUpper.Value)
                    {
                        continue;
                    }
                    if (pin.IsLower.Value && !secondaryPin.IsLower.Value)
                    {
                        continue;
                    }
                    var sAC = secondaryPin as PlanningImplant;

                    var textObject = new ViewerObjectDescriptionObject(helpingScene, sAC, sAC.ToothNumberStringForDisplay, sAC.ToothNumberStringForDisplay, sAC.GetCenter());
                    textObject.FontSize = 2;
                    var box = new BoxObject(helpingScene);
                    box.SerializationDisabled = true;
                    box.SetColorDiffuseAndSpecular(Color.Red);
                    box.Wireframe = true;
                    box.LineThickness = 2;
                    box.DrawStyle3D = DrawStyle3D.Flat;
                    helpingScene.AddObject(box);
                    // The aid's box in the frame built from the slice normal and the right edge,
                    // scaled tenfold along its third axis.
                    box.Box = sAC.GetBoundingBoxO_XY(direction.Cross(bottomLeft), bottomLeft).GetScaled(new Vec3(1, 1, 10));
                }
                // Right edge bottomLeft, up edge the reversed, lengthened pin axis, corner centred
                // on the pin's box.
                return GenerateCrossSectionReportImageWithScale(helpingScene, 30, DPI, zbottomLeft, bottomLeft, direction);
            }
        }

        #region Generating Report Images

        /// <summary>
        /// Slices and renders a scene in the frame bottomLeft/right/up. Returns null for
        /// non-positive dpi or width and for an uninitialized scene, and throws
        /// FailedOffscreenRenderedImageException if drawing yields null. Clip plane and
        /// intersection settings are written into the scene's objects and left there, so each later
        /// render on the same scene sets them again for its own frame.
        /// </summary>
        private Image GenerateCrossSectionReportImage(Scene scene, double imageWidthInMm, double dpi, Vec3 bottomLeft, Vec3 right, Vec3 up)
        {
            //test if parameters are valid
            if (dpi <= 0 || imageWidthInMm <= 0L)
                return null;

            // Pixel width of the image; 30 mm at 300 dpi is about 354 pixels.
            int pixelWidth = ReportImageGeneratorHelper.sizeInPixel(imageWidthInMm, dpi);

            if (!scene.IsInitialized)
            {
                return null;
            }

            // Frame normal: for right = (30,0,0) and up = (0,0,40), up × right = (0,1200,0),
            // normalized (0,1,0).
            Vec3 planeVec = up.Cross(right).GetNormalized();

            // DICOM volumes are clipped at the frame's plane; the negated normal decides which
            // side is kept.
            CPlane plane = new CPlane(-planeVec, bottomLeft);
            // Coordinate frame of the slice (right, up, normal, origin bottomLeft), handed to mesh
            // parts as the intersector_matrix effect parameter and to safety-distance volumes for
            // their intersection rectangle.
            Matrix4 intersectionTransform = Matrix4.TransformationFromCoordinateSystem(right, up, planeVec, bottomLeft);
            foreach (var obj in scene.ViewerObjects)
            {
                // DicomObject is tested first; objects matching none of the branches are rendered
                // unchanged.
                if (obj is DicomObject)
                    (obj as DicomObject).SetClipPlane(0, plane);
                else if (obj is ToothPart && obj.IsMeshObject)
                {
                    obj.SetRenderEffectParameter("intersector_matrix", intersectionTransform);
                }
                else if (obj is ImplantPlanningSafetyDistanceObject || obj is AnchorPinSafetyDistanceObject)
                    obj.UpdateIntersectionRectangleOfVolumeMeshObject(intersectionTransform);
            }

            // MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION is passed as the vertical pixel limit.
            Image img = scene.DrawToImage(bottomLeft, right, up, pixelWidth, true, MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION);

            if (img == null)
            {
                throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered cross-section image is null");
            }
            return img; 
        }

        /// <summary>
        /// Same slicing and rendering as GenerateCrossSectionReportImage, but with a fixed scale
        /// bar: non-adaptive, font size 40 without DPI scaling, and tick heights of 16, 11 and 6
        /// pixels for centimetres, half centimetres and millimetres.
        /// </summary>
        private Image GenerateCrossSectionReportImageWithScale(Scene scene, double imageWidthInMm, double dpi, Vec3 bottomLeft, Vec3 right, Vec3 up)
        {
            //test if parameters are valid
            if (dpi <= 0 || imageWidthInMm <= 0L)
                return null;

            // Saved before being replaced and put back once the image has been drawn, so the scene
            // passes on its earlier scale settings.
            var prevScaleSetting = scene.ScaleSettings;

            var settings = new ScaleSettings();
            settings.FontSize = 40;
            settings.UseDPIScalingAwareFontSize = false;
            settings.Enabled = true;
            settings.CmTickHeightInPixel = 16;
            settings.HalfCmTickHeightInPixel = 11;
            settings.MmTickHeightInPixel = 6;
            settings.ScaleLineThickness = 2;
            settings.ScaleLineBorderWidth = 2;
            settings.AdaptiveGrid = false;
            scene.ScaleSettings = settings;

            int pixelWidth = ReportImageGeneratorHelper.sizeInPixel(imageWidthInMm, dpi);

            if (!scene.IsInitialized)
            {
                return null;
            }

            Vec3 planeVec = up.Cross(right).GetNormalized();

            CPlane plane = new CPlane(-planeVec, bottomLeft);
            Matrix4 intersectionTransform = Matrix4.TransformationFromCoordinateSystem(right, up, planeVec, bottomLeft);
            foreach (var obj in scene.ViewerObjects)
            {
                if (obj is DicomObject)
                    (obj as DicomObject).SetClipPlane(0, plane);
                else if (obj is ToothPart && obj.IsMeshObject)
                {
                    obj.SetRenderEffectParameter("intersector_matrix", intersectionTransform);
                }
                else if (obj is ImplantPlanningSafetyDistanceObject || obj is AnchorPinSafetyDistanceObject)
                    obj.UpdateIntersectionRectangleOfVolumeMeshObject(intersectionTransform);
            }

            Image img = scene.DrawToImage(bottomLeft, right, up, pixelWidth, true, MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION);

            if (img == null) 
            {
                throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered cross-section image with scale is null");
            }

            scene.ScaleSettings = prevScaleSetting;
            return img;
        }

        /// <summary>
        /// Chooses the side labels of a slice from the tooth number. Both labels start empty and
        /// stay empty for a null implant or a number outside the listed ranges. With orth, each
        /// quadrant maps to a mesial/distal pair: tooth 36 falls in 31-38, index 2, giving left
        /// mesial and right distal. Otherwise each quadrant splits into front and back teeth: tooth
        /// 14 falls in 14-18, index 1, giving palatal and buccal. FindIndex returns the first
        /// matching range.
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
                string mesial = Config.Translation["mesial"];
                string distal = Config.Translation["distal"];
                List<Tuple<int, int>> boundaries = new List<Tuple<int, int>>()
                {
                    //Upper Right
                    new Tuple<int, int>(11, 18),
                    //Upper Left
                    new Tuple<int, int>(21, 28),
                    //Lower Left
                    new Tuple<int, int>(31, 38),
                    //Lower Right
                    new Tuple<int, int>(41, 48)
                };

                // Indexed in parallel with boundaries: entry i labels the teeth of range i.
                var labelsLeft = new string[] { distal, mesial, mesial, distal };
                var labelsRight = new string[] { mesial, distal, distal, mesial };

                var index = boundaries.FindIndex(x => implantInfo.ToothNumber >= x.Item1 && implantInfo.ToothNumber <= x.Item2);
                if (index >= 0)
                {
                    labelLeft = labelsLeft[index];
                    labelRight = labelsRight[index];
                }
            }
            else
            {
                string labial = Config.Translation["labial"];
                string buccal = Config.Translation["buccal"];
                string lingual = Config.Translation["lingual"];
                string palatal = Config.Translation["palatal"];
                List<Tuple<int, int>> boundaries = new List<Tuple<int, int>>()
                {
                    //Upper Right
                    new Tuple<int, int>(11, 13),
                    new Tuple<int, int>(14, 18),
                    //Upper Left
                    new Tuple<int, int>(21, 23),
                    new Tuple<int, int>(24, 28),
                    //Lower Left
                    new Tuple<int, int>(31, 33),
                    new Tuple<int, int>(33, 38),
                    //Lower Right
                    new Tuple<int, int>(41, 43),
                    new Tuple<int, int>(44, 48) 
                };
                // The left label is palatal for upper ranges and lingual for lower ones; the right
                // label is labial for the first range of each quadrant and buccal for the second.
                var labelsLeft = new string[] { palatal, palatal, palatal, palatal, lingual, lingual, lingual, lingual };
                var labelsRight = new string[] { labial, buccal, labial, buccal, labial, buccal, labial, buccal };

                var index = boundaries.FindIndex(x => implantInfo.ToothNumber >= x.Item1 && implantInfo.ToothNumber <= x.Item2);
                if (index >= 0)
                {
                    labelLeft = labelsLeft[index];
                    labelRight = labelsRight[index];
                }
            }
        }

        /// <summary>
        /// Returns a List of CrossSectionReportImages that represent medial and distal cross-sections orthogonal to the Jawline.
        /// </summary>
        private List<CrossSectionImage> GetCrossSectionReportImagesOneDirection(IImplantInformation implantInfo, Scene helpingScene, int direction, Vec3 bottomLeft, Vec3 right, Vec3 up, Vec3 tangent, bool orth = false, int count = 5)
        {
            Vec3 tmpright;
            Vec3 tmpbottomLeft;
            
            string labelLeft = "", labelRight = "";
            if (implantInfo != null)
            {
                // Labels are fetched once, as the side names are the same for every slice of the
                // series.
                GetReportImageToothSideLabels(implantInfo, out labelLeft, out labelRight, orth);
            }

            List<CrossSectionImage> listOfCrossSectionImages = new List<CrossSectionImage>();
            int counter = 0;
            do
            {
                if (_offscreenScenesManager.CancellationPending)
                {
                    throw new UserBreakException();
                }

                // count / 2 is integer division: count 5 gives offsets of -2, -1, 0, 1 and 2
                // steps; count 4 gives -2, -1, 0 and 1, so an even count has one more slice before
                // the centre than after it.
                double n_distance = counter * STEP_SIZE - count / 2 * STEP_SIZE;
                tmpright = right + tangent * n_distance;
                tmpbottomLeft = bottomLeft + tangent * n_distance;
                counter = counter + 1;

                if (implantInfo == null)
                {
                    // For anchor pins (no implant info) each slice's corner, right and up edges
                    // are written to the session log.
                    Vec3 debug = tmpbottomLeft;
                    ErrorReporting.AddSessionEvent("tmpbottomleft : " + debug);
                    debug = tmpright;
                    ErrorReporting.AddSessionEvent("tmpRight : " + debug);
                    debug = up;
                    ErrorReporting.AddSessionEvent("tmpUp: " + debug);
                }

                var currentReportImage = GenerateCrossSectionReportImageWithScale(helpingScene, 30, DPI, tmpbottomLeft, tmpright, up);

                // Red before the centre, green after it, blue at offset 0. For count ≥ 1 exactly
                // one slice is blue, where counter equals count / 2, because the two products are
                // then identical and subtract to exactly 0.
                Brush borderColor = Brushes.Blue;
                if (n_distance < 0)
                {
                    borderColor = Brushes.Red;
                }
                else if (n_distance > 0)
                {
                    borderColor = Brushes.Green;
                }

                if (implantInfo != null)
                {
                    // Labels are drawn onto the image only for implants; anchor pin slices keep
                    // the bare render.
                    currentReportImage = ReportImageGeneratorHelper.AddLabels(currentReportImage, labelLeft, labelRight, DPI);
                }

                listOfCrossSectionImages.Add(new CrossSectionImage(currentReportImage, n_distance, borderColor));
            }
            while (counter < count);

            return listOfCrossSectionImages;
        }

        /// <summary>
        /// Takes a scene from the manager's pool, fills it with fresh copies of the given objects
        /// and runs vobjCallback on each copy. Mesh copies get their geometry from the source
        /// through SetSharedMesh, and DICOM copies wrap the source's voxel data. Returns null when
        /// parentScene is null or the pooled scene isn't initialized; parentScene is used only for
        /// that null check.
        /// </summary>
        private Scene GetHelpingScene(Scene parentScene, List<ViewerObject> visibleObjects, ViewerObjectDelegate vobjCallback, Color backgroundColor, int toothNumber, bool IsAnchorPin = false)
        {
            if (parentScene != null)
            {
                int lineThickness = 0;

                //Set LineThickness of scene to 0.3mm in report (to ensure smooth contours).
                float lineWidthInMM = INTERSECTION_LINE_WIDTH;
                // Contour width in pixels at DPI, at least 1.
                lineThickness = ReportImageGeneratorHelper.sizeInPixel(lineWidthInMM, DPI);
                if (lineThickness == 0)
                    lineThickness = 1; //at least draw 1 pixel wide

                Scene helpingScene = _offscreenScenesManager.GetSceneFromPool();

                foreach (ViewerObject vobj in visibleObjects)
                {
                    ViewerObject newObject = null;
                    // Branch order matters: the specific types, which are also ToothParts, are
                    // tested before the general mesh ToothPart branch, which would otherwise take
                    // them.
                    if (vobj is DicomObject)
                    {
                        DicomScan newDicomObject = new DicomScan(helpingScene);
                        newDicomObject.SetObject3D(new VoxelationObject(helpingScene, vobj)); //Use existing Voxelation object of secondary screen.
                        newDicomObject.CurrentWindow = (vobj as DicomScan).CurrentWindow;
                        // Iso threshold is the jaw's bone reference value, or the default bone
                        // density setting when that is null.
                        newDicomObject.IsoInnerThreshold = Jaw.DicomDataSettings.ReferenceForBone ?? (float)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityBone;
                        newObject = newDicomObject;
                    }
                    else if (vobj is PlanningImplant)
                    {
                        PlanningImplant sImpl = vobj as PlanningImplant;
                        // The copy on a dummy tooth keeps the source's tooth number, so the
                        // styling callback can still compare tooth numbers.
                        PlanningImplant newCopy = ImplantPlanningHelper.CreateSecondaryPlanningImplantWithDummyTooth(sImpl, helpingScene, sImpl.ToothNumber);
                        sImpl.SetSharedMesh(newCopy, true);
                        newObject = newCopy;

                        newObject.IsAddedToViewer = true;
                        newObject.LineThickness = lineThickness;
                        (newObject as ImplantPlanningToothPart).UpdateVisualization();
                    }
                    else if (vobj is AnchorPin)
                    { 
                        AnchorPin anchorPin = vobj as AnchorPin;
                        AnchorPin newCopy = ImplantPlanningHelper.CreateSecondaryAnchorPinWithDummyTooth(anchorPin, helpingScene, 31); //full tooth number helps for jaw mirroring.
                        newCopy.ArtificialTooth = anchorPin.ArtificialTooth;
                        anchorPin.SetSharedMesh(newCopy, true);

                        newObject = newCopy;

                        newObject.IsAddedToViewer = true;
                        newObject.LineThickness = lineThickness;
                        (newObject as AnchorPin).UpdateVisualization();
                    }
                    else if (vobj is ImplantPlanningSafetyDistanceObject && ApplicationSettingsProviderImplantPlanning.Instance.DisplaySafetyDistanceInReportCrosssectionalImages)
                    {
                        var safetyDist = vobj as ImplantPlanningSafetyDistanceObject;
                        // Used only when the safety distance setting is on; the volume mesh is
                        // rebuilt from the parent's collision hull rather than taken from the
                        // source.
                        var newSafetyDist = new ImplantPlanningSafetyDistanceObject(helpingScene);
                        PlanningImplant parentPlanningImplant = safetyDist.ChildObjectParent as PlanningImplant;
                        if (parentPlanningImplant != null)
                        {
                            // Without a parent of the expected type no volume mesh is built, but
                            // the copy still gets the source's iso level and is added.
                            newSafetyDist.SetObject3DByCreatingNewVolumeMeshObjectBasedOnMesh(parentPlanningImplant.CollisionHullObject_InternalForCollisionDetection, 5.5f, 12, 4.0);
                        }
                        newSafetyDist.SetVolumeMeshIsoLevel(safetyDist.GetVolumeMeshIsoLevel());
                        newSafetyDist.SetVolumeMeshVisualizationMode(2);
                        newSafetyDist.LineThickness = lineThickness;
                        newObject = newSafetyDist;
                    }
                    else if (vobj is AnchorPinSafetyDistanceObject && ApplicationSettingsProviderImplantPlanning.Instance.DisplaySafetyDistanceInReportCrosssectionalImages)
                    {
                        var safetyDist = vobj as AnchorPinSafetyDistanceObject;
                        var newSafetyDist = new AnchorPinSafetyDistanceObject(helpingScene);
                        AnchorPin parentPlanningImplant = safetyDist.ChildObjectParent as AnchorPin;
                        if (parentPlanningImplant != null)
                        {
                            newSafetyDist.SetObject3DByCreatingNewVolumeMeshObjectBasedOnMesh(parentPlanningImplant.CollisionHullObject_InternalForCollisionDetection, 5.5f, 12, 4.0);
                        }
                        newSafetyDist.SetVolumeMeshIsoLevel(safetyDist.GetVolumeMeshIsoLevel());
                        newSafetyDist.SetVolumeMeshVisualizationMode(2);
                        newSafetyDist.LineThickness = lineThickness;
                        newObject = newSafetyDist;
                    }
                    else if (vobj is ToothPart && vobj.IsMeshObject)
                    {
                        ToothPart oldTP = vobj as ToothPart;
                        // Generic mesh parts become a plain ToothPart of the same type with shared
                        // mesh and the ThickIntersectionLine effect, whose intersector_matrix
                        // parameter GenerateCrossSectionReportImage sets per slice.
                        ToothPart newTP = new ToothPart(oldTP.PartType, helpingScene);
                        oldTP.SetSharedMesh(newTP, true);
                        newObject = newTP;
                        newObject.IsAddedToViewer = true;
                        newTP.SetRenderEffect("ThickIntersectionLine");
                        newObject.LineThickness = lineThickness;
                    }
                    else if (vobj is CanvasObject && ApplicationSettingsProviderImplantPlanning.Instance.DisplayImplantAxesInReportCrosssectionalImages)
                    {
                        // Axis objects are taken only for the implant whose tooth number equals
                        // toothNumber, and a new direction object is built from that implant
                        // instead of copying the source.
                        PlanningImplant parent = vobj.ChildObjectParent as PlanningImplant;
                        if (parent == null || parent.ToothNumber != toothNumber)
                        {
                            continue;
                        }

                        var copiedCanvasObject = ImplantPlanningHelper.CreateImplantDirection(helpingScene, Jaw, parent);
                        ImplantPlanningHelper.UpdateImplantDirectionInPrimaryCanvasObject(parent, copiedCanvasObject);
                        copiedCanvasObject.RenderDepthOffsetInWorldUnits = Double.MaxValue; //no xray outlines, axis lines are always outlined in front of view helpingScene, because we have a transparency in between.
                        newObject = copiedCanvasObject;
                    }
                    else
                    {
                        continue;
                    }

                    // Applied after every branch so each copy sits where its source is and looks
                    // like it; the callback runs afterwards, so its overrides, such as opacity
                    // 1.0, win.
                    newObject.MatrixToWorld = vobj.MatrixToWorld;
                    newObject.RenderMaterial = vobj.RenderMaterial;
                    newObject.Opacity = vobj.Opacity;
                    newObject.IsAddedToViewer = true;

                    if (vobjCallback != null)
                        vobjCallback.Invoke(newObject, vobj, toothNumber, IsAnchorPin);                      
                }

                // An uninitialized pooled scene isn't returned; the caller then gets null.
                if (helpingScene.IsInitialized)
                {
                    helpingScene.BackColor = backgroundColor;
                    return helpingScene;
                }
            }
            return null;
        }

        /// <summary>
        /// Draws the panoramic volume together with copies of the given parts mapped into panoramic
        /// space. Returns null for a null scene or volume, or a non-positive width or dpi; a null
        /// part list draws the volume alone.
        /// </summary>
        private Image GeneratePanoramaReportImage(Scene scene, DicomScan panoramaVoxelationObject, List<ViewerObject> visibleMeshParts, double imageWidthInMm, double dpi)
        {
            //test if parameters are valid
            if (scene == null || panoramaVoxelationObject == null)
                return null;

            if (imageWidthInMm <= 0 || dpi <= 0)
                return null;

            if (visibleMeshParts == null)
                visibleMeshParts = new List<ViewerObject>(); // create temporary empty list

            // Volume box read before any part is added; it sets the rendered frame below.
            OBox3 orig = panoramaVoxelationObject.BoundingBoxO;
            // Made visible here because the X-ray generator creates it hidden.
            panoramaVoxelationObject.Visible = true;

            // Every entry must be a ToothPart, as the foreach cast throws InvalidCastException
            // otherwise; non-mesh parts are skipped.
            foreach (ToothPart tp in visibleMeshParts)
            {
                if (tp.IsMeshObject)
                {
                    // Alignment aids become secondary implant copies and are labelled with their
                    // display tooth number.
                    if (tp.PartType == ToothPartType.ImplantPartFixtureAlignmentAid)
                    {
                        PlanningImplant implAxisNew = ImplantPlanningHelper.CreateSecondaryPlanningImplantWithDummyTooth(tp as PlanningImplant, scene, tp.Tooth.ToothNumber);
                        implAxisNew.Visible = true;
                        scene.AddObject(implAxisNew);
                        // Maps the copy's mesh into the panoramic view of the volume, based on the
                        // source part.
                        PanoramaMapMesh.UpdateTransformedMesh(panoramaVoxelationObject, implAxisNew, tp, true, false);

                        //Add planning implant number as text
                        AddTextObjectToPanoramaReportImage(scene, implAxisNew.ToothNumberForDisplay.ToString(), implAxisNew);
                    }
                    else
                    {
                        ToothPart newPart = new ToothPart(tp.PartType, scene);
                        newPart.Visible = true;
                        scene.AddObject(newPart);
                        PanoramaMapMesh.UpdateTransformedMesh(panoramaVoxelationObject, newPart, tp, true, false);

                        if (tp.PartType == ToothPartType.AxisSleeveSceletal)
                        {
                            ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(newPart, tp.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor);
                        }

                        //Add anchor pin number as text
                        if (tp.PartType == ToothPartType.AnchorPinMesh)
                        {
                            AnchorPin anchorToothPart = tp as AnchorPin;
                            if (anchorToothPart != null)
                                AddTextObjectToPanoramaReportImage(scene, anchorToothPart.PinIndexWithArrow, newPart);
                        }

                    }
                }
            }

            int pixelWidth = ReportImageGeneratorHelper.sizeInPixel(imageWidthInMm, dpi);
            // Frame centred on the volume box, starting at centre − axis0 − axis2 with edges twice
            // its first and third axes.
            Image img = scene.DrawToImage(orig.Center - orig.GetAxis(0) - orig.GetAxis(2), orig.GetAxis(0) * 2.0, orig.GetAxis(2) * 2.0, pixelWidth, true, MAXIMUM_VERTICAL_REPORT_IMAGE_RESOLUTION);
            if (img == null) //shouldn't happen, cause the viewer is never disposed!!!
            {
                throw new ImplantPlanningHelper.FailedOffscreenRenderedImageException("Offscreen rendered panoramic image is null");
            }
            return img;
        }

        /// <summary>
        /// Places a centred text of height 2.5 in the configured info colour at the part's box
        /// centre, shifted by xOffset and yOffset in world x and y, by default 20 units toward −y;
        /// the location is set after the object joins the scene.
        /// </summary>
        private void AddTextObjectToPanoramaReportImage(Scene scene, string text, ToothPart toothPart, double xOffset = 0, double yOffset = -20)
        {
            TextObject pinTextObject = new TextObject(scene, text, 2.5);
            pinTextObject.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningInfoTextObjectsTextColor"));
            pinTextObject.ColorAmbient = Config.ColorParams.GetColor("ImplantPlanningInfoTextObjectsTextColor");

            pinTextObject.Visible = true;
            pinTextObject.VerticalAlignment = 0.5;
            pinTextObject.HorizontalAlignment = 0.5;
            scene.AddObject(pinTextObject);
            pinTextObject.Location = new Vec3(toothPart.BoundingBox.Center.x + xOffset, toothPart.BoundingBox.Center.y + yOffset, toothPart.BoundingBox.Center.z);
        }

        /// <summary>
        /// Builds an X-ray panorama of a DICOM scan along the ridge spline. An empty helping scene
        /// gets a hidden copy of the scan with identity transform, set to X-ray mode along the
        /// spline with the given vertical axis and slab width, the threshold as black level and the
        /// given opacity; GeneratePanoramaReportImage then draws it with the parts. Returns null on
        /// null inputs or non-positive size.
        /// </summary>
        private Image GenerateXRayPanoramaReportImage(Scene scene, DicomScan dicomScan, List<ViewerObject> visibleMeshParts, double imageWidthInMm, double dpi, float threshold, float opacity, ViewerObject spline, Vec3 verticalAxis, float panoramaObjectWidth)
        {
            //test if parameters are valid
            if (scene == null || dicomScan == null || imageWidthInMm <= 0 || dpi <= 0 || spline == null)
                return null;

            if (visibleMeshParts == null)
                visibleMeshParts = new List<ViewerObject>(); // create temporary empty list 

            // The object list is empty, so the callback and the tooth number 11 are never used;
            // the background matches the source scene.
            Scene helpingScene = GetHelpingScene(scene, new List<ViewerObject>(), SetViewerObjectPropertiesForReportCrossSectionImage, scene.BackColor, 11);
            using (var disposable = OffscreenSceneReturnerFactory.Invoke(helpingScene))
            {
                DicomScan dcopy = new DicomScan(helpingScene);
                dcopy.SetObject3D(new VoxelationObject(helpingScene, dicomScan));
                dcopy.IsAddedToViewer = true;
                dcopy.MatrixToWorld = Matrix4.Identity;
                dcopy.Visible = false;

                dcopy.VisualizationType = VoxelationObject.VisualizationMode.XRay;
                dcopy.InitPanoramicView(spline, verticalAxis, panoramaObjectWidth);
                dcopy.XRayBlacklevel = threshold;
                dcopy.Opacity = opacity;

                return GeneratePanoramaReportImage(helpingScene, dcopy, visibleMeshParts, imageWidthInMm, dpi);
            } 
        }

        #endregion

        /// <summary>
        /// Styles copies for cross-section slices. DICOM copies switch to TBS_XRAY when that mode
        /// is allowed; otherwise nothing changes, except that with a debugger attached an exception
        /// is thrown. Tooth parts get full opacity, then the first matching rule in the chain sets
        /// the outline colour: parts of the focused tooth or pin keep or get their own colours, and
        /// the rest get the unfocused colour.
        /// </summary>
        public void SetViewerObjectPropertiesForReportCrossSectionImage(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPinPage)
        {
            var copy = vobj as DicomScan;
            if (copy != null)
            {
                if (!copy.IsModeDisabled(VoxelationObject.VisualizationMode.TBS_XRAY))
                    (vobj as DicomScan).VisualizationType = VoxelationObject.VisualizationMode.TBS_XRAY;
                else if (Debugger.IsAttached)
                    throw new Exception("This mode is not allowed for the dicom object right now!");
            }
            else if (vobj is ToothPart)
            {
                vobj.Opacity = 1.0;
                ToothPart vobjToothpart = originalObject as ToothPart;
                // On anchor pin pages toothNumber is the index of the focused pin in AnchorPins;
                // other pins get the unfocused colour.
                if (isAnchorPinPage && vobjToothpart is AnchorPin)
                {
                    (vobj as AnchorPin).IsInOutliningView = true;
                    if(ImplantPlanningHelper.AnchorPins.IndexOf(vobjToothpart as AnchorPin) != toothNumber)
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                }
                else if (vobj is PlanningImplant)
                {
                    (vobj as PlanningImplant).IsInOutliningView = true;
                    if (vobjToothpart.Tooth.ToothNumber != toothNumber)
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    //If the ToothNumbers are equal, then keep current color !
                }
                else if (vobj is AnchorPin && !isAnchorPinPage)
                {
                    (vobj as AnchorPin).IsInOutliningView = true;
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                }
                else if (vobj is ImplantPlanningSafetyDistanceObject || vobj is AnchorPinSafetyDistanceObject)
                {
                    (vobj as ImplantPlanningToothPart).IsInOutliningView = true;
                    (vobj as ImplantPlanningToothPart).SetColorDiffuseAndSpecular(originalObject.ColorDiffuse); //ImplantPlanning_6877: set Color back to the one of the tooth generating the volume mesh object
                }
                else if (vobjToothpart.PartType == ToothPartType.AnchorPinPyramidHull && vobjToothpart.ChildObjectParent != null)
                {
                    // Pyramid hulls follow their parent pin: the focused pin's hull gets the
                    // manufacturer colour, or the sleeve outlining colour when that is
                    // Color.Empty.
                    var anchorPin = vobjToothpart.ChildObjectParent as AnchorPin;
                    if (anchorPin != null && ImplantPlanningHelper.AnchorPins.IndexOf(anchorPin) != toothNumber)
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    else if (anchorPin != null)
                    {
                        var color = anchorPin.ManufacturerColor != Color.Empty
                            ? anchorPin.ManufacturerColor
                            : Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor");
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(color);
                    }                    
                }
                else if(vobjToothpart.PartType == ToothPartType.AxisSleeveSceletal)
                {
                    // Sleeve colour from the surgical guide when one is specified, else the
                    // configured outlining colour.
                    var color = vobjToothpart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColorSpecified
                        ? vobjToothpart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor.Value
                        : Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor");
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(color);
                }
                else if (vobjToothpart.PartType == ToothPartType.AntagonistForImplantPlanning)
                {
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("Antagonist"));
                }
                else if (ToothPartTypeCollection.UseSpecialOutliningColorInSecondaryViews.Contains((vobj as ToothPart).PartType))
                {
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningSpecialOutliningColorSecondaryViews"));
                }
                else if (vobjToothpart.PartType == ToothPartType.ExtractedProsthesisMesh)
                {
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningOutliningColorExtractedDualScanProsthesisMeshInReport"));
                }
                else if (vobjToothpart.Teeth.Any(t => t.ToothNumber == toothNumber))
                {
                    // Parts of the focused tooth: abutments and titanium base cylinders get their
                    // own colours, while other part types of that tooth keep the colour copied
                    // from the source.
                    if (ToothPartTypeCollection.ImplantPlanningAbutments.Contains((vobj as ToothPart).PartType))
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                    else if ((vobj as ToothPart).PartType == ToothPartType.ConnectionTitanBaseCylinder)
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                }
                else
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
            }
        }

        /// <summary>
        /// Same rules as the first cross-section callback except for planning implants: the implant
        /// whose tooth number matches stays out of outlining view and keeps its colour, while other
        /// implants are outlined in the unfocused colour.
        /// </summary>
        public void SetViewerObjectPropertiesForReportCrossSectionImage2(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPinPage)
        {
            var copy = vobj as DicomScan;
            if (copy != null)
            {
                if (!copy.IsModeDisabled(VoxelationObject.VisualizationMode.TBS_XRAY))
                    (vobj as DicomScan).VisualizationType = VoxelationObject.VisualizationMode.TBS_XRAY;
                else if (Debugger.IsAttached)
                    throw new Exception("This mode is not allowed for the dicom object right now!");
            }
            else if (vobj is ToothPart)
            {
                vobj.Opacity = 1.0;
                ToothPart vobjToothpart = originalObject as ToothPart;
                if (isAnchorPinPage && vobjToothpart is AnchorPin)
                {
                    (vobj as AnchorPin).IsInOutliningView = true;
                    if (ImplantPlanningHelper.AnchorPins.IndexOf(vobjToothpart as AnchorPin) != toothNumber)
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                }
                else if (vobj is PlanningImplant)
                {
                    (vobj as PlanningImplant).IsInOutliningView = false;
                    if (vobjToothpart.Tooth.ToothNumber != toothNumber)
                    {
                        (vobj as PlanningImplant).IsInOutliningView = true;
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    }
                    //If the ToothNumbers are equal, then keep current color !
                }
                else if (vobj is AnchorPin && !isAnchorPinPage)
                {
                    (vobj as AnchorPin).IsInOutliningView = true;
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                }
                else if (vobj is ImplantPlanningSafetyDistanceObject || vobj is AnchorPinSafetyDistanceObject)
                {
                    (vobj as ImplantPlanningToothPart).IsInOutliningView = true;
                    (vobj as ImplantPlanningToothPart).SetColorDiffuseAndSpecular(originalObject.ColorDiffuse); //ImplantPlanning_6877: set Color back to the one of the tooth generating the volume mesh object
                }
                else if (vobjToothpart.PartType == ToothPartType.AnchorPinPyramidHull && vobjToothpart.ChildObjectParent != null)
                {
                    var anchorPin = vobjToothpart.ChildObjectParent as AnchorPin;
                    if (anchorPin != null && ImplantPlanningHelper.AnchorPins.IndexOf(anchorPin) != toothNumber)
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
                    else if (anchorPin != null)
                    {
                        var color = anchorPin.ManufacturerColor != Color.Empty
                            ? anchorPin.ManufacturerColor
                            : Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor");
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(color);
                    }
                }
                else if (vobjToothpart.PartType == ToothPartType.AxisSleeveSceletal)
                {
                    var color = vobjToothpart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColorSpecified
                        ? vobjToothpart.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveReferenceColor.Value
                        : Config.ColorParams.GetColor("ImplantPlanningSecondaryViewSleeveOutliningColor");
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(color);
                }
                else if (vobjToothpart.PartType == ToothPartType.AntagonistForImplantPlanning)
                {
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("Antagonist"));
                }
                else if (ToothPartTypeCollection.UseSpecialOutliningColorInSecondaryViews.Contains((vobj as ToothPart).PartType))
                {
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningSpecialOutliningColorSecondaryViews"));
                }
                else if (vobjToothpart.PartType == ToothPartType.ExtractedProsthesisMesh)
                {
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningOutliningColorExtractedDualScanProsthesisMeshInReport"));
                }
                else if (vobjToothpart.Teeth.Any(t => t.ToothNumber == toothNumber))
                {
                    if (ToothPartTypeCollection.ImplantPlanningAbutments.Contains((vobj as ToothPart).PartType))
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                    else if ((vobj as ToothPart).PartType == ToothPartType.ConnectionTitanBaseCylinder)
                        ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                }
                else
                    ((vobj as ToothPart)).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningCrossSectionColorForUnfocusedParts"));
            }
        }

        /// <summary>
        /// Styling for implant and pin overviews: DICOM is handled as for slices; abutments and
        /// titanium base cylinders lose their render effect and get a default material and colour
        /// from the configuration; all other parts keep what GetHelpingScene copied, apart from
        /// full opacity.
        /// </summary>
        public void SetViewerObjectPropertiesForReportImplantOverviewImage(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPin)
        {
            if (vobj is DicomScan)
            {
                var copy = vobj as DicomScan;
                if (!copy.IsModeDisabled(VoxelationObject.VisualizationMode.TBS_XRAY))
                    (vobj as DicomScan).VisualizationType = VoxelationObject.VisualizationMode.TBS_XRAY;
                else if (Debugger.IsAttached)
                    throw new Exception("This mode is not allowed for the dicom object right now!");
            }
            else if (vobj is ToothPart)
            {
                vobj.Opacity = 1.0;
                if (ToothPartTypeCollection.ImplantPlanningAbutments.Contains((vobj as ToothPart).PartType))
                {
                    // Clearing the effect also removes the ThickIntersectionLine effect that
                    // GetHelpingScene sets on generic mesh copies.
                    vobj.SetRenderEffect(null);
                    (vobj as ToothPart).RenderMaterial_FreeformingAllowed = RenderMaterial.GetDefaultRenderMaterial(Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                }
                else if ((vobj as ToothPart).PartType == ToothPartType.ConnectionTitanBaseCylinder)
                {
                    vobj.SetRenderEffect(null);
                    (vobj as ToothPart).RenderMaterial_FreeformingAllowed = RenderMaterial.GetDefaultRenderMaterial(Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                }
            }
        }

        /// <summary>
        /// Like the overview styling, but the DICOM copy is switched to HeadScan mode without
        /// checking whether that mode is allowed.
        /// </summary>
        public void SetViewerObjectPropertiesForReportAnchorPinJawOverviewImage(ViewerObject vobj, ViewerObject originalObject, int toothNumber, bool isAnchorPin)
        {
            if (vobj is DicomScan)
            {
                (vobj as DicomScan).VisualizationType = VoxelationObject.VisualizationMode.HeadScan;
            }
            else if (vobj is ToothPart)
            {
                vobj.Opacity = 1.0;
                if (ToothPartTypeCollection.ImplantPlanningAbutments.Contains((vobj as ToothPart).PartType))
                {
                    vobj.SetRenderEffect(null);
                    (vobj as ToothPart).RenderMaterial_FreeformingAllowed = RenderMaterial.GetDefaultRenderMaterial(Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
                }
                else if ((vobj as ToothPart).PartType == ToothPartType.ConnectionTitanBaseCylinder)
                {
                    vobj.SetRenderEffect(null);
                    (vobj as ToothPart).RenderMaterial_FreeformingAllowed = RenderMaterial.GetDefaultRenderMaterial(Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                    (vobj as ToothPart).SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
                }
            }
        }

        /// <summary>
        /// Drops the first distal image, then keeps at most the first 7 remaining distal and the
        /// first 8 mesial images, distal first. RemoveAt throws ArgumentOutOfRangeException on an
        /// empty distal list, and the caller's list is changed. With 10 distal and 3 mesial images
        /// the result has 7 + 3 = 10.
        /// </summary>
        private List<CrossSectionImage> SelectImagesToDrawInReport(List<CrossSectionImage> imagesDistal, List<CrossSectionImage> imagesMesial)
        {
            var selectedImages = new List<CrossSectionImage>();

            //Remove the most distal crosssection image because it should not be there
            imagesDistal.RemoveAt(0);
            
            if (imagesDistal.Count > 7)
            {
                for (int i = 0; i < 7; i++)
                {
                    selectedImages.Add(imagesDistal[i]);
                }
            }
            else 
            {
                selectedImages.AddRange(imagesDistal);
            }
            
            if (imagesMesial.Count > 8) 
            {
                for (int i = 0; i < 8; i++)
                {
                    selectedImages.Add(imagesMesial[i]);
                }
            }
            else
            {
                selectedImages.AddRange(imagesMesial);
            }

            return selectedImages;
        }

        /// <summary>
        /// An abutment counts as straight when its secondary-connection matrix leaves the occlusal
        /// axis unchanged: the difference between the axis and the normalized transformed axis must
        /// have almost zero length. The matrix must be non-null, since .Value is read.
        /// </summary>
        private bool IsStraightAbutment(ImplantConfig abutmentConfig)
        {
            var axisNeutral = abutmentConfig.SelectedAxisOcclusal;
            var axisConnection = abutmentConfig.SelectedMatrixToSecondaryConnection.Value.MultDirMatrix(axisNeutral);
            return MathExtensions.IsAlmostZero((axisNeutral - axisConnection.GetNormalized()).Length);
        }
    }
}
