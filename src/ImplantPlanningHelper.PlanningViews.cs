using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;

namespace DentalHelperLib
{
    /// <summary>
    /// Members of the planning views that ImplantPlanningView, its view control, the intersection
    /// markers and the jaw ridge controller call on ImplantPlanningHelper.
    /// </summary>
    public static partial class ImplantPlanningHelper
    {
        private static class PlanningViewsState
        {
            internal static CanvasObject ScenePrimaryCanvas;
            internal static readonly Dictionary<ImplantPlanningView, ViewerObject> PanoramaIntersectionMappedRectangles = new Dictionary<ImplantPlanningView, ViewerObject>();
        }

        /// <summary>
        /// The canvas of the main viewer that the views draw their frames and markers on; set by
        /// whoever creates it.
        /// </summary>
        public static CanvasObject ScenePrimaryCanvas
        {
            get { return PlanningViewsState.ScenePrimaryCanvas; }
            set { PlanningViewsState.ScenePrimaryCanvas = value; }
        }

        /// <summary>
        /// Per view, the rectangle that marks its cut in the panorama.
        /// </summary>
        public static Dictionary<ImplantPlanningView, ViewerObject> PanoramaIntersectionMappedRectangles
        {
            get { return PlanningViewsState.PanoramaIntersectionMappedRectangles; }
        }

        /// <summary>
        /// Links (add) or unlinks the secondary copies of the primary object to its visibility and
        /// opacity; an object is linked at most once.
        /// </summary>
        public static void AddOrRemoveVisibilityOrOpacityChangedEventToViewerObject(ViewerObject viewerObject, bool add)
        {
            if (viewerObject == null)
                return;
            viewerObject.OnVisibilityChanged -= CopyVisibilityAndOpacityToSecondaries;
            viewerObject.OnOpacityChanged -= CopyVisibilityAndOpacityToSecondaries;
            if (!add)
                return;
            viewerObject.OnVisibilityChanged += CopyVisibilityAndOpacityToSecondaries;
            viewerObject.OnOpacityChanged += CopyVisibilityAndOpacityToSecondaries;
        }

        private static void CopyVisibilityAndOpacityToSecondaries(ViewerObject primary)
        {
            foreach (ImplantPlanningView ipv in OpenedImplantPlanningViews)
            {
                ViewerObject secondary = ipv.GetSecondary(primary);
                if (secondary == null)
                    continue;
                secondary.Visible = primary.Visible;
                secondary.Opacity = primary.Opacity;
            }
        }

        /// <summary>
        /// Shows the object in the metal material, tinted with the colour when one is given.
        /// </summary>
        public static void ApplyMetalMaterialColorRenderEffect(ViewerObject viewerObject, System.Drawing.Color? color)
        {
            if (viewerObject == null)
                return;
            viewerObject.SetRenderEffect("MetalMaterialColor");
            if (color.HasValue)
                viewerObject.SetRenderEffectParameter("Color", color.Value);
        }

        /// <summary>
        /// A copy of the planning implant in the scene, on a dummy tooth of the given number that
        /// refers to the implant's jaw.
        /// </summary>
        public static PlanningImplant CreateSecondaryPlanningImplantWithDummyTooth(PlanningImplant source, Scene scene, int toothNumber)
        {
            var copy = new PlanningImplant(source, scene);
            copy.Tooth = new Tooth(toothNumber) { Jaw = source.Tooth?.Jaw };
            copy.ToothNumber = toothNumber;
            return copy;
        }

        /// <summary>
        /// A copy of the anchor pin in the scene, on a dummy tooth of the given number that refers
        /// to the pin's jaw; it keeps the pin's artificial tooth.
        /// </summary>
        public static AnchorPin CreateSecondaryAnchorPinWithDummyTooth(AnchorPin source, Scene scene, int toothNumber)
        {
            var copy = new AnchorPin(source, scene);
            copy.Tooth = new Tooth(toothNumber) { Jaw = source.Tooth?.Jaw };
            copy.ArtificialTooth = source.ArtificialTooth;
            return copy;
        }

        /// <summary>
        /// The bone level of the implant drawn in the scene; drawing is the engine's work, so
        /// nothing is added here.
        /// </summary>
        public static void AddBoneLevelVisualisation(Scene scene, PlanningImplant implant, bool inFront)
        {
        }

        /// <summary>
        /// A new canvas in the scene for the direction lines of the implant.
        /// </summary>
        public static CanvasObject CreateImplantDirection(Scene scene, Jaw jaw, PlanningImplant implant)
        {
            return new CanvasObject(scene);
        }

        /// <summary>
        /// Draws the implant's directions into the canvas, replacing what it held.
        /// </summary>
        public static void UpdateImplantDirectionInPrimaryCanvasObject(PlanningImplant implant, CanvasObject canvas)
        {
            if (implant == null || canvas == null)
                return;
            canvas.ClearAllWithTag(1);
            canvas.SetTag(1);
            GetImplantDirectionsForImplant(implant, false, false).ForEach(id => canvas.AddLine(id.Start, id.End, id.DirectionColor));
        }

        /// <summary>
        /// The canvas tag of the marker that the base view draws for its intersection with the
        /// other view: one tag per ordered pair of view types.
        /// </summary>
        public static int ViewIntersectionTag(ImplantPlanningViewType baseType, ImplantPlanningViewType intersectedType)
        {
            return 1000 + ((int)baseType + 1) * 16 + ((int)intersectedType + 1);
        }

        /// <summary>
        /// The view's title in the user's language (translation key "ImplantPlanningViewType." and
        /// the type's name).
        /// </summary>
        public static string GetImplantPlanningViewDefaultDescriptionString(ImplantPlanningViewType type)
        {
            return DentalConfig.ConfigBase.Translation["ImplantPlanningViewType." + type];
        }

        /// <summary>
        /// The colour that marks a view type (frame, markers): the colour setting
        /// "ImplantPlanningView" + type name + "BackGroundColor".
        /// </summary>
        public static System.Drawing.Color GetImplantPlanningViewDefaultBackGroundColor(ImplantPlanningViewType type)
        {
            return DentalData.Config.ColorParams.GetColor("ImplantPlanningView" + type + "BackGroundColor");
        }

        public static void ClearViewIntersectionMarkerInCanvas(CanvasObject canvas, ImplantPlanningViewType baseType, ImplantPlanningViewType intersectedType)
        {
            canvas?.ClearAllWithTag(ViewIntersectionTag(baseType, intersectedType));
        }

        /// <summary>
        /// The clip plane slot of the DICOM object in the main viewer that a view type cuts with
        /// (the main viewer itself has slot 0).
        /// </summary>
        public static int CutPlaneMappingToScenePrimary(ImplantPlanningViewType type)
        {
            return (int)type + 1;
        }

        /// <summary>
        /// Full extent of the box measured along the direction.
        /// </summary>
        public static double GetExtentOfBoxAlongDirection(OBox3 box, Vec3 direction)
        {
            Vec3 d = direction.GetNormalized();
            double extent = 0;
            for (int i = 0; i < 3; i++)
                extent += Math.Abs(box.GetAxis(i).Dot(d));
            return extent * 2;
        }

        /// <summary>
        /// Default axes of a view from the jaw axes: index 2 is the view normal, 1 the up
        /// direction and 0 the right direction (up x normal). Top looks along the jaw's top axis
        /// with the front axis up, Side along the left axis and every other view along the front
        /// axis, both with the top axis up.
        /// </summary>
        public static Vec3 GetDefaultAxisOfImplantPlanningViewType(ImplantPlanningView ipv, int axisIndex)
        {
            DentalConfig.ImplantPlanningData data = ipv?.Jaw?.ImplantPlanningData ?? Jaw?.ImplantPlanningData;
            if (data == null)
                return Vec3.NaN;
            Vec3 normal, up;
            switch (ipv.ImplantPlanningViewType)
            {
                case ImplantPlanningViewType.Top:
                    normal = data.JawAxisTop;
                    up = data.JawAxisFront;
                    break;
                case ImplantPlanningViewType.Side:
                    normal = data.JawAxisLeft;
                    up = data.JawAxisTop;
                    break;
                default:
                    normal = data.JawAxisFront;
                    up = data.JawAxisTop;
                    break;
            }
            return axisIndex == 2 ? normal : axisIndex == 1 ? up : up.Cross(normal);
        }

        /// <summary>
        /// The first visualization mode the view offers: Implant for panoramic views, Mesh for
        /// the others.
        /// </summary>
        public static VoxelationObject.VisualizationMode GetDefaultVisualizationModeOfImplantPlanningViewType(ImplantPlanningView ipv)
        {
            return ipv.IsPanoramic ? VoxelationObject.VisualizationMode.Implant : VoxelationObject.VisualizationMode.Mesh;
        }

        /// <summary>
        /// The focused implant, else the first planned implant, else the first anchor pin.
        /// </summary>
        public static ImplantPlanningToothPart GetArbitraryImplantPlanningPartToFocus()
        {
            return (ImplantPlanningToothPart)FocusedImplant
                ?? (ImplantPlanningToothPart)PlanningImplants?.FirstOrDefault()
                ?? AnchorPins?.FirstOrDefault();
        }

        /// <summary>
        /// The direction lines drawn for an implant: its axis from the apical centre along the up
        /// axis over its length; on request the secondary (prosthetic) connection's occlusal axis
        /// from its reference point over the same length, and the rotation marker's direction
        /// (the asymmetric axis turned by the reference rotation offset) from the implant's top
        /// over its diameter. The connection and marker come from the implant's planning config
        /// (in the part's file coordinates); without a config only the axis is given.
        /// </summary>
        public static List<ImplantDirection> GetImplantDirectionsForImplant(PlanningImplant implant, bool prostheticConnectionDirections, bool markerDirections)
        {
            var directions = new List<ImplantDirection>();
            if (implant == null)
                return directions;
            Vec3 top = implant.ApicalCenterPoint + implant.AxisUp.GetNormalized() * implant.LengthCalculated;
            directions.Add(new ImplantDirection(implant.ApicalCenterPoint, top, Config.ColorParams.GetColor("ImplantPlanningImplantDirectionColor")));
            ImplantConfig config = implant.Tooth?.ImplantConfigs?.ImplantForImplantPlanningConfig;
            if (config == null)
                return directions;
            Matrix4 toWorld = implant.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").GetValueOrDefault(Matrix4.Identity) * implant.MatrixToWorld;
            if (prostheticConnectionDirections && config.SelectedMatrixToSecondaryConnection.HasValue)
            {
                Vec3 start = toWorld * config.SelectedSecondaryConnectionReferencePoint;
                Vec3 axis = toWorld.MultDirMatrix(config.SelectedSecondaryConnectionAxisOcclusal).GetNormalized();
                directions.Add(new ImplantDirection(start, start + axis * implant.LengthCalculated, Config.ColorParams.GetColor("ImplantPlanningProstheticConnectionDirectionColor")));
            }
            if (markerDirections)
            {
                Vec3 marker = (toWorld * Matrix4.Rotation(implant.AxisUp, config.SelectedReferenceRotationOffset)).MultDirMatrix(config.SelectedAxisAsymmetric).GetNormalized();
                directions.Add(new ImplantDirection(top, top + marker * implant.DiameterCalculated, Config.ColorParams.GetColor("ImplantPlanningImplantMarkerDirectionColor")));
            }
            return directions;
        }

        /// <summary>
        /// Redraws the views that hang on the jaw ridge spline.
        /// </summary>
        public static void UpdateSplineDependentViews()
        {
            foreach (ImplantPlanningView ipv in OpenedImplantPlanningViews.ToList())
            {
                if (ipv.IsSplineDependent)
                    ipv.UpdateView();
            }
        }

        /// <summary>
        /// Places the markers of the view where its cut plane crosses the cut rectangles of the
        /// other open views; a rectangle the plane does not cross hides its marker.
        /// </summary>
        public static void UpdateViewIntersectionMarkers(ImplantPlanningView ipv)
        {
            if (ipv?.ViewIntersectionMarkers == null)
                return;
            var plane = new CPlane(ipv.SecondaryNormal, ipv.SecondaryCenter);
            foreach (ImplantPlanningView other in OpenedImplantPlanningViews)
            {
                int index = (int)other.ImplantPlanningViewType;
                if (ReferenceEquals(other, ipv) || index < 0 || index >= ipv.ViewIntersectionMarkers.Length || ipv.ViewIntersectionMarkers[index] == null)
                    continue;
                Vec3 right = other.SecondaryDirectionRight * (other.CutTextureWidth * 0.5);
                Vec3 up = other.SecondaryDirectionUp * (other.CutTextureHeight * 0.5);
                Vec3 c = other.SecondaryCenter;
                var corners = new[] { c - right - up, c + right - up, c + right + up, c - right + up };
                var hits = new List<Vec3>();
                for (int i = 0; i < 4; i++)
                {
                    Vec3 hit = Vec3.NaN;
                    if (new LineSegment(corners[i], corners[(i + 1) % 4]).Intersect(plane, ref hit, false))
                        hits.Add(hit);
                }
                if (hits.Count >= 2)
                    ipv.ViewIntersectionMarkers[index].Update(other, hits[0], hits[1]);
                else
                    ipv.ViewIntersectionMarkers[index].Invalidate();
            }
        }

        private static System.Drawing.Point _focusInactiveImplantMouseDownLocation;

        /// <summary>
        /// Mouse handlers of a view's scene: a double click at the place of the last press focuses
        /// the implant under the cursor (the picked object's implant) in the view it happened in.
        /// </summary>
        public static void FocusInactiveImplant_Viewer_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            _focusInactiveImplantMouseDownLocation = e.Location;
        }

        public static void FocusInactiveImplant_Viewer_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        public static void FocusInactiveImplant_Viewer_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Location != _focusInactiveImplantMouseDownLocation)
                return;
            foreach (ImplantPlanningView ipv in OpenedImplantPlanningViews)
            {
                if (!ReferenceEquals(ipv.SceneSecondary, sender))
                    continue;
                foreach (ObjectPartInfo picked in ipv.SceneSecondary.ObjectsUnderCursor)
                {
                    var part = ipv.GetPrimary(picked.ViewerObject) as ToothPart;
                    PlanningImplant implant = part as PlanningImplant ?? part?.Tooth?.Parts.OfType<PlanningImplant>().FirstOrDefault();
                    if (implant != null)
                    {
                        FocusedImplant = implant;
                        return;
                    }
                }
                return;
            }
        }
    }
}
