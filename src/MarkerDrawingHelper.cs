/*
 * Lets a user place marker spheres on tooth parts in a 3D viewer, drag them to other parts, and
 * lock or unlock them, and draws from each marker an arrow with a distance label to each
 * registered reference plane or line. Viewer mouse events reach the handlers, which add, move or
 * toggle ObjectData entries in _data; Update then rebuilds every marker's arrows and labels from
 * the InfoData entries held in _textArrows. ObjectProperties derives sphere, arrow and font sizes
 * from the current zoom and hands out marker colors in turn, so all markers of one helper share
 * its color cursor. Hosts obtain a helper through GetInstance, which caches it on the host and
 * wires the host's callbacks, and release it with Destroy, which unhooks the viewer events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using DentalBaseDotNet;
using System.Collections.Generic;
using DentalData;
using DentalConfig;

namespace DentalHelperLib
{
    /// <summary>
    /// Implements IDisposable because it subscribes to viewer and mesh events and owns the sphere,
    /// arrow and text objects it adds to the viewer.
    /// </summary>
    public class MarkerDrawingHelper : System.IDisposable
    {
        /// <summary>
        /// Host callbacks, any of which may be null. This one runs after each new marker is added,
        /// the next after a lock toggle, and the third after a point is drawn.
        /// </summary>
        private AddTextArrowTypesDelegate m_AddTextArrowTypesDelegate;
        private FixPointsDelegate m_FixPointsDelegate;
        private PointWasDrawnDelegate m_PointWasDrawnDelegate;

        private Viewer _viewer = null;
        private ObjectProperties _objectProperties = null;
        /// <summary>
        /// Zoom factor of the last valid frame; together with _ViewerFinishedFrameLastViewMatrix it
        /// lets ViewerFinishedFrame detect a camera change.
        /// </summary>
        private double _ViewerFinishedFrameLastZoomFactor;
        private ToothPartTypeCollection _applicablePartTypes = null;
        /// <summary>
        /// Half-transparent enlarged copy of the sphere being pressed or dragged; it is created in
        /// SphereObjectUnderMouseCursor and deleted on MouseUp.
        /// </summary>
        private SphereObject _activeSphereObjectMarker = null;
        /// <summary>
        /// Sphere found under the cursor on the last press; it stays set until MouseUp and selects
        /// which marker Viewer_OnMouseMoveOverObject drags.
        /// </summary>
        private SphereObject _sphereObjectUnderMouseCursor = null;

        /// <summary>
        /// Creates the helper once per host and caches it there, so repeated calls return the same
        /// instance. Part types and callbacks are copied from the host only at creation. A null
        /// host gets a new, uncached helper from the parameterless constructor: it has no viewer
        /// and no ObjectProperties, so no events are hooked and AddData never adds a marker.
        /// </summary>
        public static MarkerDrawingHelper GetInstance(IMarkerDrawingHelper iMarkerDrawingHelper)
        {
            if (iMarkerDrawingHelper == null)
            {
                return new MarkerDrawingHelper();
            }
            if (iMarkerDrawingHelper.MarkerDrawingHelper == null)
            {
                iMarkerDrawingHelper.MarkerDrawingHelper = new MarkerDrawingHelper((Viewer)iMarkerDrawingHelper.Viewer);
                iMarkerDrawingHelper.MarkerDrawingHelper.ApplicablePartTypes = iMarkerDrawingHelper.ApplicablePartTypes;
                iMarkerDrawingHelper.MarkerDrawingHelper.InitAddTextArrowTypesDelegate(iMarkerDrawingHelper.AddTextArrowTypes);
                iMarkerDrawingHelper.MarkerDrawingHelper.InitFixPointsDelegate(iMarkerDrawingHelper.FixPoints);
                iMarkerDrawingHelper.MarkerDrawingHelper.InitPointWasDrawnDelegate(iMarkerDrawingHelper.PointWasDrawn);
            }
            return iMarkerDrawingHelper.MarkerDrawingHelper;
        }

        /// <summary>
        /// Null-safe; clearing the cached reference makes the next GetInstance build a fresh
        /// helper.
        /// </summary>
        public static void Destroy(IMarkerDrawingHelper iMarkerDrawingHelper)
        {
            if (iMarkerDrawingHelper != null && iMarkerDrawingHelper.MarkerDrawingHelper != null)
            {
                iMarkerDrawingHelper.MarkerDrawingHelper.Dispose();
                iMarkerDrawingHelper.MarkerDrawingHelper = null;
            }
        }

        /// <summary>
        /// One entry per placed marker, oldest first; SecureDataMaxSize evicts from index 0.
        /// </summary>
        private List<ObjectData> _data = new List<ObjectData>();
        /// <summary>
        /// Reference objects keyed by the ViewerObjectID of the object they belong to.
        /// AddTextArrowType removes any existing key first, so each id holds one reference.
        /// </summary>
        private Dictionary<int, InfoData> _textArrows = new Dictionary<int, InfoData>();
        /// <summary>
        /// Starts true, so every editing handler returns early until a host sets
        /// EditModeDisplayOnly to false.
        /// </summary>
        private bool _editModeDisplayOnly = true;
        /// <summary>
        /// Starts at zero, and ViewerFinishedFrame rejects zero matrices, so the first valid frame
        /// always differs from it and triggers an Update.
        /// </summary>
        private Matrix4 _ViewerFinishedFrameLastViewMatrix = Matrix4.Zero;

        /// <summary>
        /// Default of three matches the three configured marker colors in ObjectProperties.
        /// </summary>
        private int _maxNumberOfSphereObjects = 3;

        private MarkerDrawingHelper()
        {

        }

        /// <summary>
        /// ObjectProperties is created before Initialize hooks the events, so every handler can use
        /// it.
        /// </summary>
        private MarkerDrawingHelper(Viewer viewer)
        {
            _viewer = viewer;
            _objectProperties = new ObjectProperties(viewer);

            Initialize();
        }

        public void InitAddTextArrowTypesDelegate(AddTextArrowTypesDelegate value)
        {
            m_AddTextArrowTypesDelegate = value;
        }

        public void InitFixPointsDelegate(FixPointsDelegate value)
        {
            m_FixPointsDelegate = value;
        }

        public void InitPointWasDrawnDelegate(PointWasDrawnDelegate value)
        {
            m_PointWasDrawnDelegate = value;
        }

        /// <summary>
        /// Hooks the viewer events that drive marker placement, dragging and locking; Dispose
        /// removes the same six handlers.
        /// </summary>
        private void Initialize()
        {
            if (_viewer != null)
            {
                _viewer.OnMouseDownObject += new OnMouseDownObjectEvent(Viewer_OnMouseDownObject);
                _viewer.MouseUp += new System.Windows.Forms.MouseEventHandler(Viewer_MouseUp);
                _viewer.OnMouseMoveOverObject += new OnMouseMoveOverObjectEvent(Viewer_OnMouseMoveOverObject);
                _viewer.MouseDoubleClick += new MouseEventHandler(Viewer_OnMouseDoubleClick);
                _viewer.MouseDown += new System.Windows.Forms.MouseEventHandler(Viewer_MouseDown);

                _viewer.OnFinishedFrame += new OnFinishedFrameEvent(ViewerFinishedFrame);
            }
        }

        public bool EditModeDisplayOnly
        {
            get
            {
                return _editModeDisplayOnly;
            }
            set
            {
                _editModeDisplayOnly = value;
            }
        }

        /// <summary>
        /// Attached to each clicked tooth part. When that part's mesh changes, every marker whose
        /// _id equals the part's id re-reads its global location, then arrows are rebuilt. The
        /// flags and sendLaterAgainPlease are not read or set.
        /// </summary>
        private void p_OnMeshChanged(
            ViewerObject objThatChanged,
            bool MeshCoordinateSystemTransformationChanged,
            bool VertexPositionDataChanged,
            bool TriangleIndexDataChanged,
            int MeshChangeIdentifier,
            ref bool sendLaterAgainPlease)
        {
            if (objThatChanged == null)
            {
                return;
            }
            foreach (ObjectData data in _data)
            {
                data.TransformData(objThatChanged.ViewerObjectID);
            }
            Update();
        }

        /// <summary>
        /// Attached to objects that carry a reference. It rebuilds a plane reference from vertex
        /// 0's normal and the object's location; a line reference uses the base no-op and keeps its
        /// segment. Objects with no vertices are skipped because vertex 0 is needed.
        /// </summary>
        private void OnPlaneTransformed(
            ViewerObject objThatChanged,
            bool MeshCoordinateSystemTransformationChanged,
            bool VertexPositionDataChanged,
            bool TriangleIndexDataChanged,
            int MeshChangeIdentifier,
            ref bool sendLaterAgainPlease)
        {
            if (objThatChanged == null || objThatChanged.VertexCount < 1)
            {
                return;
            }
            
            InfoData infoData = _textArrows.ContainsKey(objThatChanged.ViewerObjectID) ? _textArrows[objThatChanged.ViewerObjectID] : null;
            
            if (infoData != null)
            {
                infoData.TransformReferenceObject(objThatChanged.GetVertexNormal(0),
                    objThatChanged.Location);
            }
            Update();
        }

        /// <summary>
        /// Runs after every rendered frame but calls Update only when the view matrix or zoom
        /// changed, so marker and arrow sizes follow the zoom without rebuilding each frame.
        /// Invalid matrices and zoom values that are zero, negative or NaN return before being
        /// stored, so the next frame compares against the last valid values.
        /// </summary>
        private void ViewerFinishedFrame(Viewer viewer)
        {
            if (viewer == null)
            {
                return;
            }
            Matrix4 viewMatrix = viewer.ViewMatrix;
            double zf = viewer.ZoomFactor;
            if(viewMatrix.isNaN_Or_Infinity || viewMatrix.isZero)
            {
                return;
            }
            if (zf <= 0d || Double.IsNaN(zf))
            {
                return;
            }
            if (_ViewerFinishedFrameLastViewMatrix != viewMatrix || zf != _ViewerFinishedFrameLastZoomFactor)
            {
                _ViewerFinishedFrameLastViewMatrix = viewMatrix;
                _ViewerFinishedFrameLastZoomFactor = zf;
                Update();
            }
        }

        /// <summary>
        /// Write-only; it takes effect at the next marker addition through SecureDataMaxSize.
        /// </summary>
        public int MaxNumberOfSphereObjects
        {
            set { _maxNumberOfSphereObjects = value; }
        }

        /// <summary>
        /// Places a new marker when only the left button is pressed on an applicable tooth part
        /// while editing is enabled.
        /// </summary>
        private void Viewer_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (_viewer == null || _viewer.IsMouseViewIsActivated || !LeftMouseButtonPressedOnly || argsMayBeNull == null ||
                argsMayBeNull.ViewerObject == null || argsMayBeNull.ViewerObject.Viewer == null || argsMayBeNull.ViewerObject.Viewer.ObjectsUnderCursorCount == 0 ||
                argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Left) 
            {
                return;
            }
            if (EditModeDisplayOnly)
            {
                return;
            }

            // A press on an existing marker starts a drag instead of placing a point; the call
            // also records that sphere and creates the active marker around it.
            if (SphereObjectUnderMouseCursor(argsMayBeNull.ViewerObject.Viewer) != null)
            {
                return;
            }

            // Takes the first applicable tooth part in the order the viewer lists objects under
            // the cursor.
            ObjectPartInfo opi = GetFirstClickPartInList(argsMayBeNull.ViewerObject.Viewer.ObjectsUnderCursor);
            if (opi != null && opi.ViewerObject != null)
            {
                // Removing before adding keeps one p_OnMeshChanged subscription even when the same
                // part is clicked several times.
                opi.ViewerObject.OnMeshChanged -= new OnMeshChangedEvent(p_OnMeshChanged);
                opi.ViewerObject.OnMeshChanged += new OnMeshChangedEvent(p_OnMeshChanged);
                AddData(opi);
                Update();
                if (m_PointWasDrawnDelegate != null)
                {
                    m_PointWasDrawnDelegate();
                }
            }
        }

        /// <summary>
        /// Evicts the oldest marker before adding, so the count never exceeds the maximum. The hues
        /// of existing markers are handed to ObjectProperties before the new ObjectData is built,
        /// and the host callback runs after the add.
        /// </summary>
        private void AddData(ObjectPartInfo opi)
        {
            if (opi != null && opi.ViewerObject != null && _objectProperties != null)
            {
                SecureDataMaxSize();
                _objectProperties.RestrictedColors = RestrictedColors;
                _data.Add(new ObjectData(opi, _objectProperties));
                if (m_AddTextArrowTypesDelegate != null)
                {
                    m_AddTextArrowTypesDelegate();
                }
            }
        }

        /// <summary>
        /// Rebuilt on each read from red plus the ambient hue of each existing marker sphere; with
        /// two markers it holds three hues.
        /// </summary>
        private List<float> RestrictedColors
        {
            get
            {
                List<float> list = new List<float>();
                list.Add(Color.Red.GetHue());
                if (_data != null)
                {
                    foreach (ObjectData data in _data)
                    {
                        if (data._sphereObject != null)
                        {
                            list.Add(data._sphereObject.ColorAmbient.GetHue());
                        }
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// With the default maximum of 3 and three markers present, the first is disposed, which
        /// removes its sphere and arrows from the viewer, and dropped, leaving two before the new
        /// one is added.
        /// </summary>
        private void SecureDataMaxSize()
        {
            if (_data.Count == _maxNumberOfSphereObjects)
            {
                _data[0].Dispose();
                _data.RemoveAt(0);
            }
        }

        /// <summary>
        /// Wraps a plane in an InfoDataPlane; plane references also follow their object's mesh
        /// through OnPlaneTransformed.
        /// </summary>
        public void AddTextArrowType(ViewerObject objectToArrowTo, CPlane referencePlane, RenderMaterial rm, String userText, ArrowTextPosition pos)
        {
            InfoDataPlane dataPlane = new InfoDataPlane();
            dataPlane.referenceObject = referencePlane;
            AddTextArrowType(dataPlane, objectToArrowTo, rm, userText, pos);
        }

        /// <summary>
        /// Wraps a line segment in an InfoDataLine; the segment stays as given because lines ignore
        /// TransformReferenceObject.
        /// </summary>
        public void AddTextArrowType(ViewerObject objectToArrowTo, LineSegment referenceLine, RenderMaterial rm, String userText, ArrowTextPosition pos)
        {
            InfoDataLine dataLine = new InfoDataLine();
            dataLine.referenceObject = referenceLine;
            AddTextArrowType(dataLine, objectToArrowTo, rm, userText, pos);
        }

        /// <summary>
        /// Registers or replaces the reference for objectToArrowTo and draws arrows to it from
        /// every marker. The handler is removed before it is added to keep a single subscription.
        /// </summary>
        private void AddTextArrowType(InfoData infoData, ViewerObject objectToArrowTo, RenderMaterial rm, String userText, ArrowTextPosition pos)
        {
            if (objectToArrowTo == null)
            {
                return;
            }
            objectToArrowTo.OnMeshChanged -= new OnMeshChangedEvent(this.OnPlaneTransformed);
            objectToArrowTo.OnMeshChanged += new OnMeshChangedEvent(this.OnPlaneTransformed);

            RemoveInfoObject(objectToArrowTo.ViewerObjectID);

            infoData.referenceObjectRenderMaterial = rm;
            infoData.userText = userText;
            infoData.pos = pos;
            _textArrows.Add(objectToArrowTo.ViewerObjectID, infoData);

            bool trash = true;
            // Runs the mesh handler once straight away; when the object has vertices a plane
            // reference is rebuilt from its current normal and location, replacing the plane
            // passed in. The flag values and trash are not read by the handler.
            OnPlaneTransformed(objectToArrowTo, true, true, true, 0, ref trash);
            Update();
        }

        /// <summary>
        /// Returns the global part locations of locked markers in placement order; unlocked markers
        /// are left out, and the list is empty when none is locked.
        /// </summary>
        public List<Vec3> GetFixedPoints()
        {
            List<Vec3> points = new List<Vec3>();
            foreach (ObjectData data in _data)
            {
                if (data._sphereObjectIsLocked && data._objectPartInfo != null)
                {
                    points.Add(data._objectPartInfo.LocationGlobal);
                }
            }
            return points;
        }

        /// <summary>
        /// Disposes the arrow and label drawn for this id on every marker, then forgets the
        /// reference so later Updates do not redraw them.
        /// </summary>
        public void RemoveTextArrowType(int id)
        {
            foreach (ObjectData data in _data)
            {
                data.DisposeTextArrow(id);
            }
            RemoveInfoObject(id);
        }

        /// <summary>
        /// Only forgets the reference; arrows already drawn for this id stay in the viewer because
        /// Update walks only the keys still present.
        /// </summary>
        public void RemoveInfoObject(int id)
        {
            if (_textArrows.ContainsKey(id))
            {
                _textArrows.Remove(id);
            }
        }        

        /// <summary>
        /// Resizes and recolors each marker sphere, then for each reference draws an arrow from the
        /// sphere centre to the reference's nearest point, replacing the old arrow and label for
        /// that key. With three markers and two references one call recreates six arrows and six
        /// labels. Finally the active marker is moved and resized to match the sphere under the
        /// cursor.
        /// </summary>
        public void Update()
        {
            foreach (ObjectData data in _data)
            {
                if (data._textArrows != null && data._sphereObject != null)
                {
                    data.UpdateSphere(_objectProperties);
                    foreach (int key in _textArrows.Keys)
                    {
                        InfoData infoData = _textArrows[key];
                        if (infoData != null)
                        {
                            Vec3 nearestPoint = infoData.NearestPoint(data._sphereObject.Location);
                            Vec3 begin = data._sphereObject.Location;
                            data.AddTextArrow(key, 
                                begin, nearestPoint, infoData.referenceObjectRenderMaterial, _objectProperties, infoData.userText, infoData.pos);
                        }  
                    }
                }
            }
            if (_objectProperties != null)
            {
                _objectProperties.InitializeActiveSphereObjectMarker(_activeSphereObjectMarker, _sphereObjectUnderMouseCursor);
            }
        }

        /// <summary>
        /// Non-ToothPart entries are skipped; a null ApplicablePartTypes accepts any tooth part.
        /// Returns null for a null or empty list or when nothing qualifies.
        /// </summary>
        private ObjectPartInfo GetFirstClickPartInList(List<ObjectPartInfo> voList)
        {
            if (voList == null || voList.Count == 0)
            {
                return null;
            }
            for (int index = 0; index < voList.Count; index++)
            {
                ToothPart tp = voList[index].ViewerObject as ToothPart;
                if (tp != null)
                {
                    if (ApplicablePartTypes == null || ApplicablePartTypes.Contains(tp.PartType))
                    {   
                        return voList[index];
                    }
                }
            }
            return null;
        }

        public ToothPartTypeCollection ApplicablePartTypes
        {
            get
            {
                return _applicablePartTypes;
            }
            set
            {
                _applicablePartTypes = value;
            }
        }

        /// <summary>
        /// Toggles the lock of the marker under the cursor and notifies the host; Viewer_MouseDown
        /// also calls this for Ctrl+left presses. Update runs even when no marker was hit.
        /// </summary>
        private void Viewer_OnMouseDoubleClick(Object sender, MouseEventArgs e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
            {
                return;
            }
            if (EditModeDisplayOnly)
            {
                return;
            }
            SphereObject sphere = SphereObjectUnderMouseCursor((Viewer)sender);
            if (sphere != null)
            {
                // Stops at the first match, since each sphere belongs to one marker.
                foreach (ObjectData data in _data)
                {
                    if (data._sphereObject == sphere)
                    {
                        data.SetSphereObjectLockStateAndColor(_objectProperties);
                        if (m_FixPointsDelegate != null)
                        {
                            m_FixPointsDelegate();
                        }
                        break;
                    }
                }
            }
            Update();
        }

        /// <summary>
        /// Casts the mouse ray and takes the first sphere in the hit list. It returns null without
        /// touching the fields when the viewer is in mouse-view mode. Otherwise it stores the
        /// result, even null, and creates an active marker only if none exists yet.
        /// </summary>
        private SphereObject SphereObjectUnderMouseCursor(Viewer viewer)
        {
            if (viewer == null)
            {
                return null;
            }
            if (viewer.IsMouseViewIsActivated)
            {
                return null;
            }
            SphereObject sphere = null;

            List<ObjectPartInfo> voList = DentalData.Scene.FindViewerObjectsHitByRay(viewer.MouseRay, viewer.ViewerObjects, false);
            foreach (ObjectPartInfo vo in voList)
            {
                if (vo.ViewerObject is SphereObject)
                {
                    sphere = vo.ViewerObject as SphereObject;
                    break;
                }
            }
            _sphereObjectUnderMouseCursor = sphere;
            if (_sphereObjectUnderMouseCursor != null && _activeSphereObjectMarker == null)
            {
                _activeSphereObjectMarker = ObjectData.CreateAndInitializeActiveSphereObjectMarker(_sphereObjectUnderMouseCursor, _objectProperties);
            }

            return sphere;
        }        

        /// <summary>
        /// Disposes all markers and forgets all references; viewer events stay hooked, so the
        /// helper keeps working afterwards.
        /// </summary>
        public void Clear()
        {
            foreach (ObjectData data in _data)
            {
                data.Dispose();
            }
            ClearLists();
        }

        private void ClearLists()
        {
            _data.Clear();
            _textArrows.Clear();
        }

        /// <summary>
        /// Detaches the mesh handler from each marker's part, disposes the markers and unhooks the
        /// viewer events. Removing a newly built delegate works because delegates compare equal by
        /// target and method.
        /// </summary>
        public void Dispose()
        {
            foreach (ObjectData data in _data)
            {
                if(data._objectPartInfo != null && data._objectPartInfo.ViewerObject != null)
                {
                    data._objectPartInfo.ViewerObject.OnMeshChanged -= new OnMeshChangedEvent(p_OnMeshChanged);
                }
                data.Dispose();
            }
            if (_viewer != null)
            {
                _viewer.OnMouseDownObject -= new OnMouseDownObjectEvent(Viewer_OnMouseDownObject);
                _viewer.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(Viewer_OnMouseMoveOverObject);
                _viewer.MouseDoubleClick -= new MouseEventHandler(Viewer_OnMouseDoubleClick);

                _viewer.MouseUp -= new System.Windows.Forms.MouseEventHandler(Viewer_MouseUp);
                _viewer.MouseDown -= new System.Windows.Forms.MouseEventHandler(Viewer_MouseDown);

                _viewer.OnFinishedFrame -= new OnFinishedFrameEvent(ViewerFinishedFrame);
            }
            ClearLists();
        }

        /// <summary>
        /// Ends a press or drag: clears the cursor sphere and disposes the active marker. The ref
        /// argument sets the field to null, which lets the next press create a fresh one.
        /// </summary>
        private void Viewer_MouseUp(object sender, MouseEventArgs e)
        {
            _sphereObjectUnderMouseCursor = null;
            ObjectData.DeleteActiveSphereObjectMarker(ref _activeSphereObjectMarker);
        }

        /// <summary>
        /// Reads the live button state rather than event arguments; true only when left is down and
        /// neither right nor middle is, while extra buttons are not checked.
        /// </summary>
        private bool LeftMouseButtonPressedOnly
        {
            get
            {
                if ((Control.MouseButtons & MouseButtons.Right) == MouseButtons.Right ||
                    (Control.MouseButtons & MouseButtons.Middle) == MouseButtons.Middle ||
                    (Control.MouseButtons & MouseButtons.Left) != MouseButtons.Left)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// A Ctrl+left press toggles a lock like a double-click. The exact comparison with
        /// Keys.Control means Ctrl with Shift or Alt does not match.
        /// </summary>
        private void Viewer_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left || _viewer.IsMouseViewIsActivated ||
                !LeftMouseButtonPressedOnly)
            {
                return;
            }

            if (EditModeDisplayOnly)
            {
                return;
            }
            if (Control.ModifierKeys != Keys.Control)
            {
                return;
            }
            Viewer_OnMouseDoubleClick(sender, e);
        }

        /// <summary>
        /// Drags a marker: while only the left button is held after a press on a marker, that
        /// marker is moved onto the first applicable part under the cursor. Nothing happens when no
        /// marker was pressed, because _sphereObjectUnderMouseCursor is then null.
        /// </summary>
        private void Viewer_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (_viewer == null || argsMayBeNull == null || argsMayBeNull.ViewerObject == null)
            {
                return;
            }
            if (argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Left || 
                _viewer.IsMouseViewIsActivated || !LeftMouseButtonPressedOnly)
            {
                return;
            }
            if (EditModeDisplayOnly)
            {
                return;
            }
            ObjectPartInfo opi = GetFirstClickPartInList(argsMayBeNull.ViewerObject.Viewer.ObjectsUnderCursor);
            if (opi != null && opi.ViewerObject != null && _sphereObjectUnderMouseCursor != null)
            {
                foreach (ObjectData data in _data)
                {
                    // Each marker checks whether its own sphere is the dragged one, so only that
                    // marker takes the new part info and location.
                    data.TransformData(_sphereObjectUnderMouseCursor, opi);
                }
                Update();
            }
        }

        /// <summary>
        /// Reference an arrow points to, plus the arrow's material, label prefix and label
        /// position; NearestPoint gives the arrow's end point.
        /// </summary>
        abstract private class InfoData
        {
            public RenderMaterial referenceObjectRenderMaterial;
            public String userText;
            public ArrowTextPosition pos;

            public abstract Vec3 NearestPoint(Vec3 fromPoint);
            /// <summary>
            /// Default no-op, so only subclasses that override it follow mesh changes.
            /// </summary>
            public virtual void TransformReferenceObject(Vec3 normal, Vec3 position)
            {
            }
        }

        private class InfoDataPlane : InfoData
        {
            public CPlane referenceObject;

            /// <summary>
            /// Projects onto the plane; an invalid plane yields a default Vec3.
            /// </summary>
            public override Vec3 NearestPoint(Vec3 fromPoint)
            {
                if (referenceObject.isValid())
                {
                    return referenceObject.projectPoint(fromPoint);
                }
                return new Vec3();
            }

            /// <summary>
            /// The object's vertex normal and location define the new plane.
            /// </summary>
            public override void TransformReferenceObject(Vec3 normal, Vec3 position)
            {
                referenceObject = new CPlane(normal, position);
            }
        }

        private class InfoDataLine : InfoData
        {
            public LineSegment referenceObject;

            public override Vec3 NearestPoint(Vec3 fromPoint)
            {
                if (referenceObject.isValid())
                {
                    // An invalid segment yields a default Vec3.
                    return referenceObject.nearestPoint(fromPoint);
                }
                return new Vec3();
            }
        }

        /// <summary>
        /// The callbacks carry no arguments; hosts read results through public members such as
        /// GetFixedPoints.
        /// </summary>
        public delegate void AddTextArrowTypesDelegate();
        public delegate void FixPointsDelegate();
        public delegate void PointWasDrawnDelegate();

        /// <summary>
        /// Where a label sits along its arrow; AddTextArrow turns this into a position.
        /// </summary>
        public enum ArrowTextPosition
        {
            Begin,
            Middle,
            End
        }

        /// <summary>
        /// Size and color rules shared by every marker of one helper. It keeps the viewer to read
        /// the zoom, and its color cursor is shared, so successive spheres cycle through the
        /// configured colors.
        /// </summary>
        private class ObjectProperties
        {
            Viewer _viewer = null;
            
            private List<float> _restrictedColors;

            /// <summary>
            /// Stands in for the zoom factor in perspective mode when sizing arrows.
            /// </summary>
            private const double _zoomFactorForPerspectiveViewMode = 0.05;

            private const double _arrowBodyRadiusMax = 1.0;
            private const double _arrowBodyRadiusZoomFactor = 0.01;
            private const double _arrowBodyRadiusToArrowHeadRadius = 2.5;
            private const double _arrowHeadToSphereRadiusFactor = 1.0;

            /// <summary>
            /// Cursor into SphereObjectColors; every read of SphereObjectColor advances it.
            /// </summary>
            int SphereObjectColorsIndex = 0;
            /// <summary>
            /// The three configured marker colors, read once when ObjectProperties is built.
            /// </summary>
            private List<System.Drawing.Color> SphereObjectColors = new List<Color>(){ Config.ColorParams.GetColor("MarkerDrawingHelperFirstClickPointColor"),
            Config.ColorParams.GetColor("MarkerDrawingHelperSecondClickPointColor"), Config.ColorParams.GetColor("MarkerDrawingHelperThirdClickPointColor") };

            /// <summary>
            /// The active marker is drawn at this multiple of the pressed sphere's radius.
            /// </summary>
            private const double _activeSphereObjectMarkerGrowFactor = 1.5;

            private ObjectProperties() : base()
            {

            }

            public ObjectProperties(Viewer viewer) : base()
            {
                _viewer = viewer;
            }

            public List<float> RestrictedColors
            {
                get
                {
                    if (_restrictedColors == null)
                    {
                        return new List<float>();
                    }
                    return _restrictedColors;
                }
                set
                {
                    _restrictedColors = value;
                }
            }

            /// <summary>
            /// Sets the end points and passes the radii as negative ratios. The head length is the
            /// smaller of 30% of the arrow length and four head radii, stored as a fraction of the
            /// length. Example: head radius 0.025 and length 10 give min(3, 0.1) = 0.1, ratio 0.01.
            /// </summary>
            public void ConfigureArrow(ArrowObject arrow, Vec3 Start, Vec3 End)
            {               
                if (arrow != null)
                {   
                    double length = (End - Start).Length;

                    arrow.Start = Start;
                    arrow.End = End;
                    double bodyRadius = DesiredArrowBodyRadius;
                    double headRadius = DesiredArrowHeadRadius;

                    arrow.BodyRadiusToLengthRatio = -bodyRadius;
                    arrow.HeadRadiusToBodyRadiusRatio = -headRadius;

                    const double maxPossibleHeadLengthToBodyRadius = 4.0;
                    double desiredArrowHeadLength = Math.Min(length*0.3, 
                        headRadius*maxPossibleHeadLengthToBodyRadius);
                    arrow.BodyHeadLengthRatio = desiredArrowHeadLength / 
                        length;
                }
            }

            /// <summary>
            /// Zoom factor used when no viewer or no positive zoom is available.
            /// </summary>
            static public double DefaultObjectValue()
            {
                return 1.0;
            }

            /// <summary>
            /// 0.01 divided by the zoom, capped at 1.0. Perspective uses 0.05, giving 0.2; an
            /// orthographic zoom of 2 gives 0.005, a zoom of 0.005 gives 2 capped to 1.0, and a
            /// missing or non-positive zoom falls back to 1.0, giving 0.01.
            /// </summary>
            public double DesiredArrowBodyRadius
            {
                get
                {
                    double possibleMax = DefaultObjectValue();
                    if (_viewer != null)
                    {
                        if (_viewer.Camera.GetViewMode() == ViewerCamera.ViewMode.Perspective)
                        {
                            const double maxPossibleZoomFactor = _zoomFactorForPerspectiveViewMode;
                            possibleMax = maxPossibleZoomFactor;
                        }
                        else
                        {
                            double current = _viewer.ZoomFactor;
                            if (current > 0)
                            {
                                possibleMax = current;
                            }
                        }
                    }
                    return Math.Min(1.0, (_arrowBodyRadiusZoomFactor / possibleMax));
                }
            }

            /// <summary>
            /// Body radius times 2.5; in perspective 0.2 becomes 0.5.
            /// </summary>
            public double DesiredArrowHeadRadius
            {
                get
                {
                    return DesiredArrowBodyRadius * _arrowBodyRadiusToArrowHeadRadius;
                }
            }

            /// <summary>
            /// Equals the head radius because the factor is 1.0, so spheres are 0.5 in perspective.
            /// </summary>
            public double PointMarkerRadius
            {
                get
                {
                    return DesiredArrowHeadRadius * _arrowHeadToSphereRadiusFactor;
                }
            }

            /// <summary>
            /// Same rule as the body radius but with the zoom at the label's position, times 4: a
            /// zoom of 0.1 gives 0.1 × 4 = 0.4, and the cap limits the size to 4.
            /// </summary>
            public double TextObjectFontSize(Vec3 position)
            {
                double possibleMax = DefaultObjectValue();
                if (_viewer != null)
                {
                    double current = _viewer.GetZoomFactor(position);
                    if (current > 0)
                    {
                        possibleMax = current;
                    }
                }
                return Math.Min(1.0, (_arrowBodyRadiusZoomFactor / possibleMax)) * 4;
            }

            public Color TextObjectColor
            {
                get
                {
                    return Config.ColorParams.GetColor("MarkerDrawingHelperTextColor");
                }
            }

            /// <summary>
            /// Round-robin over the configured colors; with three colors the fourth read wraps back
            /// to index 0. Every read consumes a color, including reads made when a marker is
            /// unlocked.
            /// </summary>
            public Color SphereObjectColor
            {
                get
                {
                    if (SphereObjectColorsIndex >= SphereObjectColors.Count)
                    {
                        SphereObjectColorsIndex = 0;
                    }
                    return SphereObjectColors[SphereObjectColorsIndex++];
                }
            }

            public Color MarkedSphereObjectColor
            {
                get
                {
                    return Config.ColorParams.GetColor("MarkerDrawingHelperLockedClickPointColor");
                }
            }

            /// <summary>
            /// Ambient is set together with diffuse and specular; RestrictedColors and UpdateSphere
            /// read the ambient color back.
            /// </summary>
            public void SetViewerObjectColor(ViewerObject vo, Color color)
            {
                if (vo != null)
                {
                    vo.ColorAmbient = color;
                    vo.SetColorDiffuseAndSpecular(color);
                }
            }

            /// <summary>
            /// Labels draw in the overlay and never collide with the mouse, so clicks pass through
            /// them to the parts beneath.
            /// </summary>
            public void InitializeTextObject(TextObject to)
            {
                if (to != null)
                {
                    to.SerializationDisabled = true;
                    to.Opacity = 1.0F;
                    SetViewerObjectColor(to, TextObjectColor);
                    to.ColorShininess = 1.0F;
                    to.IsAddedToViewer = true;
                    to.IsMouseCollider = MouseColliderState.ForceOff;
                    to.DrawInOverlay = true;
                }
            }

            /// <summary>
            /// The arrow is shaped by ConfigureArrow before it is made visible.
            /// </summary>
            public void InitializeArrowObject(ArrowObject arrowObject, Vec3 start, Vec3 end)
            {
                if (arrowObject != null)
                {
                    arrowObject.SerializationDisabled = true;
                    arrowObject.DrawStyle3D = DrawStyle3D.BgWall;
                    arrowObject.IsAddedToViewer = true;
                    arrowObject.HideDistantObjects_NeverHideThis = true;

                    ConfigureArrow(arrowObject, start, end);
                    arrowObject.Visible = true;
                }
            }

            public void InitializeSphereObject(SphereObject sphereObject)
            {                 
                if (sphereObject != null)
                {
                    sphereObject.SerializationDisabled = true;
                    SetViewerObjectColor(sphereObject, SphereObjectColor);
                    sphereObject.IsAddedToViewer = true;
                }                    
            }

            /// <summary>
            /// Half opacity, 1.5 times the source radius, same location and diffuse color; a source
            /// radius of 0.5 gives 0.75. Update calls this each time, so the marker follows a
            /// dragged sphere.
            /// </summary>
            public void InitializeActiveSphereObjectMarker(SphereObject sphereObjectTo, SphereObject sphereObjectFrom)
            {
                if (sphereObjectTo != null && sphereObjectFrom != null)
                {
                    sphereObjectTo.Opacity = 0.5f;
                    sphereObjectTo.Radius = sphereObjectFrom.Radius * _activeSphereObjectMarkerGrowFactor;
                    sphereObjectTo.Location = sphereObjectFrom.Location;
                    sphereObjectTo.SetColorDiffuseAndSpecular(sphereObjectFrom.ColorDiffuse);
                }
            }
        }

        /// <summary>
        /// One placed marker: its sphere, lock state, the part it sits on, and its arrow and label
        /// per reference id. It owns those viewer objects and disposes them.
        /// </summary>
        private class ObjectData
        {
            public SphereObject _sphereObject = null;
            public bool _sphereObjectIsLocked = false;

            public ObjectPartInfo _objectPartInfo = null;
            /// <summary>
            /// Stays null only when no part info is given; Update skips such entries.
            /// </summary>
            public Dictionary<int, KeyValuePair<ArrowObject, TextObject>> _textArrows = null;

            /// <summary>
            /// ViewerObjectID of the clicked part, or -1 without one; TransformData(int) matches
            /// mesh changes against it.
            /// </summary>
            public int _id = -1;

            private ObjectData() : base()
            {
                
            }

            public ObjectData(ObjectPartInfo opi, ObjectProperties objectProperties)
            {
                _objectPartInfo = opi;
                initialize(objectProperties);
            }

            /// <summary>
            /// The sphere is created at the part's global location with the current marker radius
            /// and the next cycle color.
            /// </summary>
            private void initialize(ObjectProperties objectProperties)
            {
                if (_objectPartInfo != null)
                {
                    if (_objectPartInfo.ViewerObject != null)
                    {
                        _id = _objectPartInfo.ViewerObject.ViewerObjectID;
                    }
                    _sphereObject = CreateAndInitializeSphere(objectProperties);
                    _textArrows = new Dictionary<int, KeyValuePair<ArrowObject, TextObject>>();
                }
            }

            /// <summary>
            /// InitializeSphereObject takes the next color from the cycle for the marker's ambient
            /// color, then the diffuse and specular color is copied from the source sphere.
            /// </summary>
            public static SphereObject CreateAndInitializeActiveSphereObjectMarker(SphereObject activeSphereObject, ObjectProperties objectProperties)
            {
                if (activeSphereObject != null && objectProperties != null)
                {
                    SphereObject marker = new SphereObject(activeSphereObject.Viewer, activeSphereObject.Location, activeSphereObject.Radius, false);
                    objectProperties.InitializeSphereObject(marker);
                    objectProperties.InitializeActiveSphereObjectMarker(marker, activeSphereObject);

                    return marker;
                }

                return null;
            }

            /// <summary>
            /// Passed by ref so the caller's field becomes null and a later press can create a new
            /// marker.
            /// </summary>
            public static void DeleteActiveSphereObjectMarker(ref SphereObject activeSphereObjectMarker)
            {
                if (activeSphereObjectMarker != null)
                {
                    activeSphereObjectMarker.Dispose();
                    activeSphereObjectMarker = null;
                }
            }

            private SphereObject CreateAndInitializeSphere(ObjectProperties objectProperties)
            {
                if (objectProperties != null && _objectPartInfo != null)
                {
                    SphereObject so = new SphereObject(_objectPartInfo.Viewer,
                        _objectPartInfo.LocationGlobal, objectProperties.PointMarkerRadius, false);
                    objectProperties.InitializeSphereObject(so);
                    return so;
                }
                return null;
            }

            private TextObject CreateAndInitializeText(Vec3 position, String text, ObjectProperties objectProperties)
            {
                if (objectProperties != null && _objectPartInfo != null)
                {
                    TextObject to = new TextObject(_objectPartInfo.Viewer, text,
                        objectProperties.TextObjectFontSize(position));
                    objectProperties.InitializeTextObject(to);
                    to.Location = position;
                    return to;
                }
                return null;
            }

            private ArrowObject CreateAndInitializeArrow(Vec3 start, Vec3 end, RenderMaterial rm, ObjectProperties objectProperties)
            {
                if (objectProperties != null && _objectPartInfo != null)
                {
                    LineSegment ls = new LineSegment(start, end);
                    ArrowObject ao = new ArrowObject(_objectPartInfo.Viewer, ls);
                    objectProperties.InitializeArrowObject(ao, start, end);
                    // Uses the sphere's material when a sphere exists; rm is used only without
                    // one.
                    ao.RenderMaterial = _sphereObject != null ? _sphereObject.RenderMaterial : rm; 
                    return ao;
                }
                return null;
            }

            /// <summary>
            /// Locking applies the locked color; unlocking takes the next cycle color rather than
            /// the earlier one. With no sphere the state stays unchanged and the color call ignores
            /// the null.
            /// </summary>
            public void SetSphereObjectLockStateAndColor(ObjectProperties objectProperties)
            {
                if (_sphereObject != null)
                {
                    _sphereObjectIsLocked = !_sphereObjectIsLocked;
                }
                objectProperties.SetViewerObjectColor(_sphereObject, 
                    _sphereObjectIsLocked ? objectProperties.MarkedSphereObjectColor : objectProperties.SphereObjectColor);
            }

            /// <summary>
            /// The keys are copied first because DisposeTextArrow removes entries from the
            /// dictionary being walked.
            /// </summary>
            public void Dispose()
            {
                if (_sphereObject != null)
                {
                    _sphereObject.Dispose();
                    _sphereObject = null;
                }
                if (_textArrows != null)
                {
                    List<int> keys = _textArrows.Keys.ToList<int>();
                    while (keys.Count != 0)
                    {   
                        DisposeTextArrow(keys.ElementAt<int>(0));
                        keys.RemoveAt(0);
                    }
                }
            }

            /// <summary>
            /// Only the marker placed on the changed part moves, back to that part's current global
            /// location.
            /// </summary>
            public void TransformData(int inId)
            {   
                if (_sphereObject != null && _objectPartInfo != null && inId == _id)
				{
                    _sphereObject.Location = _objectPartInfo.LocationGlobal;
                }
            }

            /// <summary>
            /// The radius follows the current zoom; a locked sphere gets the locked color, and
            /// others re-apply their own ambient color, which keeps their color.
            /// </summary>
            public void UpdateSphere(ObjectProperties objectProperties)
            {
                if (_sphereObject != null && objectProperties != null)
                {
                    _sphereObject.Radius = objectProperties.PointMarkerRadius;
                    objectProperties.SetViewerObjectColor(_sphereObject, 
                        _sphereObjectIsLocked ? objectProperties.MarkedSphereObjectColor : _sphereObject.ColorAmbient);
                }
            }

            /// <summary>
            /// Moves this marker onto the part it was dragged to, but only when its sphere is the
            /// one being dragged.
            /// </summary>
            public void TransformData(SphereObject sphere, ObjectPartInfo partInfo)
            {
                if (sphere != null && partInfo != null && _sphereObject == sphere)
                {
                    _objectPartInfo = partInfo;
                    _sphereObject.Location = _objectPartInfo.LocationGlobal;
                }
            }

            /// <summary>
            /// Replaces any arrow and label for this key. The label sits at start, at the midpoint
            /// or at end by pos, and reads userText plus the distance to one decimal. Example:
            /// start (0,0,0), end (4,0,0), Middle gives position (2,0,0) and the text userText
            /// followed by "4.0".
            /// </summary>
            public void AddTextArrow(int key, Vec3 start, Vec3 end, RenderMaterial rm, ObjectProperties objectProperties, String userText, ArrowTextPosition pos)
            {
                DisposeTextArrow(key);
                if (_textArrows != null)
                {
                    Vec3 position = start;
                    if (pos == ArrowTextPosition.Middle)
                    {
                        position = start + (end - start).GetNormalized() * (end - start).Length/2;
                    }
                    else if (pos == ArrowTextPosition.End)
                    {
                        position = end;
                    }
                    _textArrows.Add(key,
                        new KeyValuePair<ArrowObject, TextObject>(
                        CreateAndInitializeArrow(start, end, rm, objectProperties),
                        CreateAndInitializeText(position, userText + start.distanceTo(end).ToString("0.0"), objectProperties)));
                }
            }

            /// <summary>
            /// An unknown key or a missing dictionary is a no-op; otherwise both objects are
            /// disposed before the entry is removed.
            /// </summary>
            public void DisposeTextArrow(int key)
            {
                if (_textArrows != null && _textArrows.ContainsKey(key))
                {
                    KeyValuePair<ArrowObject, TextObject> kvp = _textArrows[key];
                    if (kvp.Key != null)
                    {
                        kvp.Key.Dispose();
                    }
                    if (kvp.Value != null)
                    {
                        kvp.Value.Dispose();
                    }
                    _textArrows.Remove(key);
                }
            }

        }
    }
}
