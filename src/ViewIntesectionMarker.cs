/*
 * Marks where another planning view cuts through a base view. Two small spheres in the base view's
 * secondary scene sit on the intersection points, and a line between them is drawn on the base
 * view's canvas overlay in the intersected view's color. Update places both, and Invalidate
 * removes them, which also happens whenever Update gets no view or a non-finite point. The line
 * depends only on Visible. The spheres are also hidden unless the intersected view type allows
 * manipulation by this marker, and always for a spline cut while spline-dependent views are
 * synchronized.
 */
using DentalBaseDotNet;
using System;
using System.Linq;

namespace DentalHelperLib
{
    public class ViewIntesectionMarker
    {
        private const bool _useCanvasLine = true;
        private ImplantPlanningView _baseIPV;

        SphereObject _sp1;
        SphereObject _sp2;

        private ImplantPlanningView _intersectedIPV;

        public SphereObject Sphere1
        {
            get { return _sp1; }
        }

        public SphereObject Sphere2
        {
            get { return _sp2; }
        }

        public ImplantPlanningView IntersectedIPV
        {
            get { return _intersectedIPV; }
        }

        /// <summary>
        /// This property is write-only. Setting it re-evaluates whether the spheres are added and
        /// redraws the line at the spheres' current locations; the redraw does nothing while no
        /// intersected view is set.
        /// </summary>
        public bool Visible
        {
            set 
            { 
                _visible = value;
                _sp1.IsAddedToViewer = SpheresVisible;
                _sp2.IsAddedToViewer = SpheresVisible;
                UpdateCanvas(_sp1.Location, _sp2.Location);
            }
        }

        /// <summary>
        /// Gibt zurück, ob die Spheres gemäß der "Visible" Eigenschaft und von _intersectedIPV.ImplantPlanningViewType 
        /// überhaupt Sichtbar sind.
        /// </summary>
        private bool SpheresVisible
        {
            get
            {
                //Gesonderter Sonderfall soll sichergestellt werden, dass die Spheres nie sichtbar sind:
                if (_intersectedIPV != null && _intersectedIPV.ImplantPlanningViewType == ImplantPlanningViewType.SplineCut && ImplantPlanningView.SynchronizeSplineDependentViews)
                {
                    return false;
                }
                return _visible && _intersectedIPV != null && ImplantPlanningViewTypeCollection.ManipulationByViewIntersectionMarkerAllowed.Contains(_intersectedIPV.ImplantPlanningViewType);
            }
        }

        private bool _visible = true;

        public ViewIntesectionMarker(ImplantPlanningView baseIPV, ImplantPlanningViewType intersectedType)
        {
            _baseIPV = baseIPV;
            // A sphere of radius 0.02 starting at the origin, colored with the intersected view
            // type's default background color. As a mouse collider it can be picked in the scene,
            // and it is excluded from serialization.
            _sp1 = new DentalBaseDotNet.SphereObject(_baseIPV.SceneSecondary, Vec3.Zero, 0.02, true);
            _sp1.ColorAmbient = DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(intersectedType);
            _sp1.SetColorDiffuseAndSpecular(DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(intersectedType));
            _sp1.Visible = true;
            _sp1.IsMouseCollider = DentalBaseDotNet.MouseColliderState.MouseCollider;
            // The short name combines both view types, so it tells which pair of views the sphere
            // belongs to.
            _sp1.NameShort = "ViewIntersectionMarkerSphere1For" + intersectedType.ToString() + "_ImplantPlanningView_" + baseIPV.ImplantPlanningViewType.ToString();
            _sp1.Type = DentalBaseDotNet.ViewerObjectType.None;
            _sp1.SerializationDisabled = true;
            _baseIPV.SceneSecondary.AddObject(_sp1);

            // The second sphere is set up the same way as the first.
            _sp2 = new DentalBaseDotNet.SphereObject(_baseIPV.SceneSecondary, Vec3.Zero, 0.02, true);
            _sp2.ColorAmbient = DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(intersectedType);
            _sp2.SetColorDiffuseAndSpecular(DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewDefaultBackGroundColor(intersectedType));
            _sp2.Visible = true;
            _sp2.IsMouseCollider = DentalBaseDotNet.MouseColliderState.MouseCollider;
            _sp2.Type = DentalBaseDotNet.ViewerObjectType.None;
            _sp2.NameShort = "ViewIntersectionMarkerSphere2For" + intersectedType.ToString() + "_ImplantPlanningView_" + baseIPV.ImplantPlanningViewType.ToString();
            _sp2.SerializationDisabled = true;
            _baseIPV.SceneSecondary.AddObject(_sp2);

            //Initialiserung, damit nicht aus Versehen Default-Werte an UpdateCanvas übergeben werden:
            Invalidate();
        }

        /// <summary>
        /// A null view or any NaN or infinite point invalidates the marker, which removes the
        /// previous marker instead of keeping stale points.
        /// </summary>
        public void Update(ImplantPlanningView intersectedIPV, Vec3 intersectionPoint1,Vec3 intersectionPoint2)
        {
            if(intersectedIPV == null || intersectionPoint1.isNaN_Or_Infinity || intersectionPoint2.isNaN_Or_Infinity)
            {
                Invalidate();
                return;
            }
            // The view is stored before SpheresVisible is evaluated, because that check reads it.
            _intersectedIPV = intersectedIPV;
            _sp1.Location = intersectionPoint1;
            _sp1.IsAddedToViewer = SpheresVisible;
            _sp2.Location = intersectionPoint2;
            _sp2.IsAddedToViewer = SpheresVisible;
            UpdateCanvas(intersectionPoint1, intersectionPoint2);
        }

        /// <summary>
        /// Replaces the line for this pair of view types. The old line is cleared even when hidden,
        /// and a new one is added only while Visible is set, so hiding leaves no line. Errors are
        /// only logged as session events, so a canvas failure does not interrupt the caller.
        /// </summary>
        private void UpdateCanvas(Vec3 startPoint, Vec3 endPoint)
        {
            if(_intersectedIPV == null || _baseIPV == null || _baseIPV.SceneSecondaryCanvasOverlay == null)
            {
                return;
            }
            try
            {
                DentalHelperLib.ImplantPlanningHelper.ClearViewIntersectionMarkerInCanvas(_baseIPV.SceneSecondaryCanvasOverlay, _baseIPV.ImplantPlanningViewType, _intersectedIPV.ImplantPlanningViewType);               
                if (_visible)
                {                    
                    // The tag is computed from the same pair of view types that the clear call
                    // uses, and it is set before the line is added.
                    _baseIPV.SceneSecondaryCanvasOverlay.SetTag((int)DentalHelperLib.ImplantPlanningHelper.ViewIntersectionTag(_baseIPV.ImplantPlanningViewType, _intersectedIPV.ImplantPlanningViewType));
                    _baseIPV.SceneSecondaryCanvasOverlay.AddLine(startPoint, endPoint, _intersectedIPV.AssignedColor, _baseIPV.IntersectionMarkerThickness);
                }
            }
            catch(Exception e)
            {
                DentalConfig.ErrorReporting.AddSessionEvent(e.Message);
            }
        }

        /// <summary>
        /// Clears the line only while the overlay exists and is not disposed. It then forgets the
        /// intersected view and takes both spheres out of the viewer. The sphere objects are kept
        /// and reused by the next Update.
        /// </summary>
        public void Invalidate()
        {
            if(_intersectedIPV != null && _baseIPV.SceneSecondaryCanvasOverlay != null && !_baseIPV.SceneSecondaryCanvasOverlay.IsDisposedViewerObject)
            {
                DentalHelperLib.ImplantPlanningHelper.ClearViewIntersectionMarkerInCanvas(_baseIPV.SceneSecondaryCanvasOverlay, _baseIPV.ImplantPlanningViewType, _intersectedIPV.ImplantPlanningViewType);
            }
            _intersectedIPV = null;
            _sp1.IsAddedToViewer = false;
            _sp2.IsAddedToViewer = false;
        }
    }
}
