/*
 * Draws one 2D projection of jaw-movement paths on a WPF canvas, together with a world grid, the
 * two axes and a marker at the current step. Every setter that changes what is drawn calls
 * UpdateVisuals, which clears the canvas and rebuilds it. It projects the main Path and each
 * overlay into canvas points through MatToCanvas, and it keeps those point lists so that
 * UpdateCurrentStep can move the step markers without a full redraw. Mouse drag changes Shift, and
 * the wheel changes ZoomFactor. Both feed MatToCanvas and so trigger a redraw.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.JawMovementFileFormats.AD;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LineSegment = System.Windows.Media.LineSegment;

namespace DentalHelperLib
{
	public partial class JawMovementPathWPFProjection : UserControl
	{
		List<JawMovementPath> _OverlayPathes;
		private string _JawMovementPointName = "";
		private bool _pointsCloudOnly;
		private JawMovementPath _Path;
		private int _CurrentStep = -1;
		public Color OverlayPathColor = Colors.LightBlue;
		public Color OriginalPathColor = Colors.Black;
		public Color OriginalOverlayPathColor = Colors.LightPink;
		public Color PathColorCurrentStep = Colors.Orange;
		public Color OverlayPathColorCurrentStep = Colors.Yellow;
		private JawMovementProjectionDirectionType _JawMovementProjectionDirectionType = JawMovementProjectionDirectionType.Default;
		private string _projectionDescriptionBrief;
		private JawMovementPathType _jawMovementPathType;

		/// <summary>
		/// Scale of world units relative to the shorter side of the canvas. The ZoomFactor setter
		/// keeps it between 0.001 and 10.
		/// </summary>
		private double _zoomFactor = 0.1;

		/// <summary>
		/// Pan offset in canvas pixels, added last in MatToCanvas.
		/// </summary>
		private Vector _shift = new Vector(0, 0);
		/// <summary>
		/// Canvas points of the main path from the last redraw. UpdateCurrentStep reads them to
		/// place its marker, and they stay empty when no main path was drawn.
		/// </summary>
		private List<Point> _CurrentPolygon = new List<Point>();
		private List<List<Point>> _CurrentOverlayPolygons = new List<List<Point>>();
		/// <summary>
		/// Step markers keyed by the point list they belong to. A List has no value equality, so
		/// each key is that list's reference. Clear empties this together with the canvas children
		/// so that no marker outlives its polygon.
		/// </summary>
		private Dictionary<List<Point>, Ellipse> _CurrentPolygonStepMarker = new Dictionary<List<Point>, Ellipse>();
		/// <summary>
		/// Grid spacing in world units. DrawGrid turns it into a pixel spacing.
		/// </summary>
		private double WorldGridStep = 1;

		/// <summary>
		/// Canvas position where the current left-button drag started or last moved to. It is null
		/// when no drag is in progress.
		/// </summary>
		private Point? pos;

		[SuppressMessage("Bezeichner", "CA1707:Bezeichner dürfen keine Unterstriche enthalten", Justification = "<Ausstehend>")]
		static Dictionary<string, System.Drawing.Color> colorDict = new Dictionary<string, System.Drawing.Color>();

		public JawMovementPathWPFProjection()
		{
			InitializeComponent();
		}

		public List<JawMovementPath> OverlayPathes
		{
			get { return _OverlayPathes; }

			set
			{
				_OverlayPathes = value;
				UpdateVisuals();
			}

		}

		public string JawMovementPointName
		{
			get { return _JawMovementPointName; }
			set
			{
				_JawMovementPointName = value;
				UpdateVisuals();
			}

		}

		public bool PointsCloudOnly
		{
			get { return _pointsCloudOnly; }

			set
			{
				_pointsCloudOnly = value;
				UpdateVisuals();
			}

		}

		public JawMovementPath Path
		{
			get { return _Path; }
			set
			{
				_Path = value;
				UpdateVisuals();
			}
		}

		/// <summary>
		/// Unlike the other drawing properties, this setter only repositions the step markers and
		/// does not rebuild the canvas.
		/// </summary>
		public int CurrentStep
		{
			get { return _CurrentStep; }
			set
			{
				_CurrentStep = value;
				UpdateCurrentStep();
			}
		}

		public string ProjectionDescriptionTitle
		{
			get { return _projectionDescriptionBrief; }
			set
			{
				_projectionDescriptionBrief = value;
				labelProjection.Content = value;
			}
		}

		/// <summary>
		/// Derived from the point name through the shared colour cache, so two controls tracking
		/// the same name get the same colour.
		/// </summary>
		public Color PathColor { get => GetColorForName(JawMovementPointName).ToWPFColor(); }

		public JawMovementProjectionDirectionType JawMovementProjectionDirectionType
		{
			get { return _JawMovementProjectionDirectionType; }
			set
			{
				_JawMovementProjectionDirectionType = value;
				UpdateVisuals();
			}
		}
		public JawMovementPathType JawMovementPathType
		{
			get { return _jawMovementPathType; }
			set
			{
				_jawMovementPathType = value;
				UpdateVisuals();
			}
		}

		public Matrix4 ProjectionMatrix
		{
			get
			{
				Matrix4 mat = Matrix4.Identity;
				switch (JawMovementProjectionDirectionType)
				{
					case JawMovementProjectionDirectionType.Default: break;
					case JawMovementProjectionDirectionType.Right:
						mat = Matrix4.TransformationFromCoordinateSystem(Vec3.AxisY, -Vec3.AxisZ, Vec3.AxisX);
						break;
					case JawMovementProjectionDirectionType.Left:
						mat = Matrix4.TransformationFromCoordinateSystem(-Vec3.AxisY, -Vec3.AxisZ, Vec3.AxisX);
						break;
					case JawMovementProjectionDirectionType.Top:
						mat = Matrix4.TransformationFromCoordinateSystem(-Vec3.AxisX, Vec3.AxisY, Vec3.AxisZ);
						break;
					default:
						mat = Matrix4.TransformationFromCoordinateSystem(-Vec3.AxisX, -Vec3.AxisZ, Vec3.AxisY);
						break;
				}
				return mat;
			}
		}

		public Matrix4 MatToCanvas
		{
			get
			{
				Matrix4 m = ProjectionMatrix;
				double width = Math.Min(drawArea.ActualWidth, drawArea.ActualHeight);
				return m * Matrix4.Scaling(new Vec3(ZoomFactor * width, ZoomFactor * width, 1)) * Matrix4.Translation(new Vec3(width * 0.5, width * 0.5, 0)) * Matrix4.Translation(new Vec3(Shift.X, Shift.Y, 0));
			}
		}

		public double ZoomFactor
		{
			get { return _zoomFactor; }
			set
			{
				_zoomFactor = Math.Max(0.001, Math.Min(10, value));
				UpdateVisuals();
			}
		}

		public Vector Shift
		{
			get { return _shift; }
			set
			{
				_shift = value;
				UpdateVisuals();
			}
		}

		/// <summary>
		/// While true, UpdateVisuals does nothing. Several properties can then change without a
		/// redraw each, and one later UpdateVisuals call draws them all.
		/// </summary>
		public bool IgnoreUpdate { get; set; } = false;

		List<Point> GeneratePoints(JawMovementPath path)
		{
			var points = new List<Point>();
			if (path == null)
				return points;
			// Asks the path for normalized, interpolated positions of the named point. A null path
			// or a null result yields an empty list.
			List<Vec3> pathPoints = path.CalculateTrackedPath(JawMovementPointName, normalize: true, interpolated: true); ;
			if (pathPoints == null)
				return points;

			Matrix4 matCanvas = MatToCanvas;
			for (int i = 0; i < pathPoints.Count; i++)
			{
				Vec3 canvasPos = matCanvas * pathPoints[i];
				points.Add(new Point(canvasPos.x, canvasPos.y));
			}

			return points;
		}

		List<Point> GeneratePoints()
		{
			return GeneratePoints(Path);
		}

		public void AddPathToCanvas(List<Point> path, Color color, double thickness)
		{
			// Fewer than two points draw nothing, in point-cloud mode as well.
			if (path == null || path.Count <= 1)
				return;

			if (PointsCloudOnly)
			{
				// Each point becomes a filled circle whose diameter equals the thickness, with its
				// top-left corner placed on the point.
				foreach (var pos in path)
				{
					Ellipse ellipse = new Ellipse
					{
						Fill = new SolidColorBrush(color),
						Width = thickness,
						Height = thickness
					};
					drawArea.Children.Add(ellipse);
					Canvas.SetLeft(ellipse, pos.X);
					Canvas.SetTop(ellipse, pos.Y);
				}
			}
			else
			{
				PathFigure myPathFigure = new PathFigure();

				myPathFigure.StartPoint = path[0];

				PathSegmentCollection myPathSegmentCollection = new PathSegmentCollection();


				for (int i = 0; i < path.Count - 1; i++)
				{
					Point start = path[i];
					LineSegment myLineSegment = new LineSegment();
					myLineSegment.Point = start;
					myPathSegmentCollection.Add(myLineSegment);

				}
				myPathFigure.Segments = myPathSegmentCollection;


				PathFigureCollection myPathFigureCollection = new PathFigureCollection();
				myPathFigureCollection.Add(myPathFigure);

				PathGeometry myPathGeometry = new PathGeometry();
				myPathGeometry.Figures = myPathFigureCollection;

				// A red, round-joined stroke goes down first and the same geometry in the
				// requested colour goes on top of it, so red is visible only where the round join
				// reaches past the bevel join.
				System.Windows.Shapes.Path myPath = new System.Windows.Shapes.Path
				{
					Stroke = new SolidColorBrush(Colors.Red),
					StrokeThickness = thickness,
					Data = myPathGeometry,
					StrokeLineJoin = PenLineJoin.Round
				};

				drawArea.Children.Add(myPath);

				myPath = new System.Windows.Shapes.Path
				{
					Stroke = new SolidColorBrush(color),
					StrokeThickness = thickness,
					Data = myPathGeometry,
					StrokeLineJoin = PenLineJoin.Bevel
				};

				drawArea.Children.Add(myPath);
			}
		}

		public void UpdateVisuals()
		{
			if (DesignerProperties.GetIsInDesignMode(this))
				return;
			if (IgnoreUpdate)
				return;
			// Clearing comes before the size check, so a hidden or zero-sized canvas ends up empty
			// instead of keeping stale shapes.
			Clear();
			if (drawArea == null || drawArea.ActualHeight == 0 || drawArea.ActualWidth == 0 || drawArea.Visibility != Visibility.Visible)
				return;

			DrawGrid();
			DrawAxis();

			if (Path != null)
			{
				List<Point> pathPoints = GeneratePoints(Path);

				if (pathPoints != null && pathPoints.Count > 1)
				{
					// Only lists with at least two points are kept for the step marker.
					// UpdateCurrentStep therefore skips paths that produced no drawable line.
					_CurrentPolygon = pathPoints;
					if (JawMovementPathType == JawMovementPathType.All || JawMovementPathType == JawMovementPathType.RegisteredPath)
						AddPathToCanvas(pathPoints, PathColor, 2);
				}
				// The raw recorded data is drawn independently of the registered path and is shown
				// only for AD-sourced paths.
				if (JawMovementPathType == JawMovementPathType.All || JawMovementPathType == JawMovementPathType.OriginalPath)
					AddPathToCanvas(GeneratePointsFromOriginalData(Path), OriginalPathColor, 2);
			}

			if (OverlayPathes != null)
			{
				foreach (var overlayPath in OverlayPathes)
				{
					List<Point> pathPoints = GeneratePoints(overlayPath);

					if (pathPoints != null && pathPoints.Count > 1)
					{
						_CurrentOverlayPolygons.Add(pathPoints);
						if (JawMovementPathType == JawMovementPathType.All || JawMovementPathType == JawMovementPathType.RegisteredPath)
							AddPathToCanvas(pathPoints, OverlayPathColor, 1);
					}
					if (JawMovementPathType == JawMovementPathType.All || JawMovementPathType == JawMovementPathType.OriginalPath)
						AddPathToCanvas(GeneratePointsFromOriginalData(overlayPath), OriginalOverlayPathColor, 1);
				}
			}
			// Picks the head-orientation icon by the direction's enum name.
			orientationImage.Source = ConfigBase.Icon["Head." + (JawMovementProjectionDirectionType == JawMovementProjectionDirectionType.Default ? JawMovementProjectionDirectionType.Default : JawMovementProjectionDirectionType).ToString()];
			// Markers are rebuilt last so they sit above every path on the canvas.
			UpdateCurrentStep();
		}

		private void DrawGrid()
		{
			DrawGrid(0);
			DrawGrid(1);
		}

		private Point WorldToCanvas(Vec3 vec)
		{
			Vec3 v = MatToCanvas * vec;
			return new Point(v.x, v.y);
		}

		private Vec3 CanvasToWorld(Point p)
		{
			Vec3 v = new Vec3(p.X, p.Y, 0);
			return MatToCanvas.Inverse() * v;
		}

		private void DrawGrid(int axis)
		{
			Point zero = WorldToCanvas(Vec3.Zero);
			var topLeft = CanvasToWorld(new Point(0, 0));
			// One canvas pixel along the other axis, converted back to world space, gives the
			// world length of a pixel. Example: at 40 pixels per unit, one pixel is 0.025 units,
			// so a grid step of 1 unit is drawn every 40 pixels.
			var bottomRight = CanvasToWorld(new Point(drawArea.ActualWidth, drawArea.ActualHeight));
			var bla = CanvasToWorld(new Point(axis, (axis + 1) % 2)) - CanvasToWorld(new Point(0, 0));
			double len = bla.Length;
			double drawSteps = Math.Abs(WorldGridStep / len);

			if (axis == 0)
			{
				// Lines run out from the world origin in both directions until they pass the
				// canvas edge. Because of that, the grid stays aligned with the origin at any pan.
				for (double x = zero.X; x - drawSteps < drawArea.ActualWidth; x += drawSteps)
				{
					var line = new Line()
					{
						X1 = x,
						X2 = x,
						Y1 = 0,
						Y2 = drawArea.ActualHeight
					};
					line.Stroke = new SolidColorBrush(Colors.DarkGray);
					line.StrokeThickness = 1;
					drawArea.Children.Add(line);
				}
				for (double x = zero.X; x + drawSteps > 0; x -= drawSteps)
				{
					var line = new Line()
					{
						X1 = x,
						X2 = x,
						Y1 = 0,
						Y2 = drawArea.ActualHeight
					};
					line.Stroke = new SolidColorBrush(Colors.DarkGray);
					line.StrokeThickness = 1;
					drawArea.Children.Add(line);
				}
			}
			else
			{
				if (drawSteps == 0)
					return;
				for (double y = zero.Y; y - drawSteps < drawArea.ActualHeight; y += drawSteps)
				{
					var line = new Line()
					{
						X1 = 0,
						X2 = drawArea.ActualWidth,
						Y1 = y,
						Y2 = y
					};
					line.Stroke = new SolidColorBrush(Colors.DarkGray);
					line.StrokeThickness = 1;
					drawArea.Children.Add(line);
				}
				for (double y = zero.Y; y + drawSteps > 0; y -= drawSteps)
				{
					var line = new Line()
					{
						X1 = 0,
						X2 = drawArea.ActualWidth,
						Y1 = y,
						Y2 = y
					};
					line.Stroke = new SolidColorBrush(Colors.DarkGray);
					line.StrokeThickness = 1;
					drawArea.Children.Add(line);
				}
			}
		}

		private void DrawAxis()
		{
			// The world origin's canvas position is where the two thick axis lines cross.
			var zero = MatToCanvas * Vec3.Zero;
			var line = new Line()
			{
				X1 = 0,
				X2 = drawArea.ActualWidth,
				Y1 = zero.y,
				Y2 = zero.y
			};
			line.Stroke = new SolidColorBrush(Colors.Black);
			line.StrokeThickness = 2;
			var line2 = new Line()
			{
				X1 = zero.x,
				X2 = zero.x,
				Y1 = 0,
				Y2 = drawArea.ActualHeight
			};
			line2.Stroke = new SolidColorBrush(Colors.Black);
			line2.StrokeThickness = 2;
			drawArea.Children.Add(line);
			drawArea.Children.Add(line2);
		}

		public void UpdateCurrentStep()
		{
			// Index -1 stands for the main path and the other indices for the overlays, so all of
			// them share one loop.
			for (int i = -1; i < _CurrentOverlayPolygons.Count; i++)
			{
				var polygon = i == -1 ? _CurrentPolygon : _CurrentOverlayPolygons[i];

				if (polygon == null)
				{
					continue;
				}
				Ellipse interactionTarget = null;
				_CurrentPolygonStepMarker.TryGetValue(polygon, out interactionTarget);


				// If the step lies outside this polygon, its marker is removed and the entry is
				// kept as null, so the next valid step creates a fresh marker.
				if (CurrentStep < 0 || CurrentStep >= polygon.Count)
				{
					if (interactionTarget != null)
					{
						drawArea.Children.Remove(interactionTarget);
						_CurrentPolygonStepMarker[polygon] = null;
					}
					continue;
				}

				if (interactionTarget == null)
				{
					interactionTarget = new Ellipse();
					interactionTarget.Stroke = new SolidColorBrush(Colors.Black);
					drawArea.Children.Add(interactionTarget);
					_CurrentPolygonStepMarker[polygon] = interactionTarget;
				}

				var pos = polygon[CurrentStep];
				// The radius is 2 pixels for the main path and 4 for the overlays. Left and Top
				// are offset by the radius so the circle is centred on the point.
				double dotSize = i < 0 ? 2 : 4;
				Canvas.SetLeft(interactionTarget, pos.X - dotSize);
				Canvas.SetTop(interactionTarget, pos.Y - dotSize);
				interactionTarget.Width = dotSize * 2;
				interactionTarget.Height = dotSize * 2;
				interactionTarget.StrokeThickness = 1;
				interactionTarget.Fill = new SolidColorBrush(i < 0 ? PathColorCurrentStep : OverlayPathColorCurrentStep);
			}
		}

		public void Clear()
		{
			drawArea.Children.Clear();
			_CurrentPolygon.Clear();
			_CurrentOverlayPolygons.Clear();
			_CurrentPolygonStepMarker.Clear();
		}

		private void drawArea_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateVisuals();
		}

		private List<Point> GeneratePointsFromOriginalData(JawMovementPath path)
		{
			var points = new List<Point>();
			// Only paths whose data source is an AD movement have raw data. All others return no
			// points.
			if (path.JawMovementPathDataSource is not ADMovement movement)
				return points;

			if (movement.Path == null || movement.Path.Count == 0)
				return points;
			// All positions are taken relative to the first entry, which moves the raw track to
			// the origin like the normalized path.
			Vec3 start = GetMovementPointFromMovementEntry(movement.Path[0]);
			Vec3 pos = Vec3.NaN;
			foreach (var entry in movement.Path)
			{
				pos = GetMovementPointFromMovementEntry(entry);
				if (pos == Vec3.NaN)
					continue;
				pos -= start;
				// The offset is converted with the AD file coordinate system before it goes
				// through the same canvas transform as the registered path.
				Vec3 vRes = MatToCanvas * ADFile.ADFileCoordinateSystem.MultDirMatrix(pos); ;
				points.Add(new Point(vRes.x, vRes.y));
			}

			return points;
		}

		private Vec3 GetMovementPointFromMovementEntry(ADMovementEntry entry)
		{
			Vec3 pos = Vec3.NaN;
			// The point name is matched case-insensitively against "left", "right" and "ant". Any
			// other name leaves the result as NaN.
			switch (JawMovementPointName.ToLowerInvariant())
			{
				case "left": pos = entry.Left; break;
				case "right": pos = entry.Right; break;
				case "ant": pos = entry.Ant; break;
			}
			return pos;
		}


		/// <summary>
		/// Results are cached per name in a static dictionary shared by all instances. The first
		/// call for a name, including its scene, therefore decides the colour for every later call.
		/// A null or empty name returns yellow without caching.
		/// </summary>
		public static System.Drawing.Color GetColorForName(string name, Scene scene = null)
		{
			System.Drawing.Color clr = System.Drawing.Color.Yellow;
			if (name == null || name == "")
				return clr;
			if (colorDict.TryGetValue(name, out clr))
				return clr;
			// The configured foreground colour is only a fallback, because a name containing
			// "left", "right" or "ant" overrides it. The checks run in that order, so a name
			// containing both "left" and "right" gets dark blue.
			if (DentalData.Config.ApplicationSettings.JawMovementPathUseViewerForegroundColor)
				clr = DentalData.Config.ColorParams.GetColorFromXamlOrConfig("ViewerForeground");
			if (name.ToLowerInvariant().Contains("left"))
				clr = System.Drawing.Color.DarkBlue;
			else if (name.ToLowerInvariant().Contains("right"))
				clr = System.Drawing.Color.Cyan;
			else if (name.ToLowerInvariant().Contains("ant"))
				clr = System.Drawing.Color.Orange;
			// With a scene given and the setting enabled, the chosen colour is adjusted against
			// the scene's background before it is cached.
			if (scene != null && DentalData.Config.ApplicationSettings.JawMovementPathAdjustColorToBackground)
				clr = ColorUtil.GetLuminanceAdjustedColorForBackground(scene.BackColor, clr, 3);
			colorDict[name] = clr;
			return clr;
		}

		private void UserControl_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			double Speed = 0.2;
			// One wheel notch reports a delta of 120. Zooming is exponential: one notch up
			// multiplies the zoom by about 1.22, one notch down by about 0.82, and the setter
			// clamps the result.
			ZoomFactor *= Math.Exp(e.Delta / 120.0 * Speed);
		}

		private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			pos = e.GetPosition(drawArea);
		}

		private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			pos = null;
		}

		private void UserControl_MouseMove(object sender, MouseEventArgs e)
		{
			if (!pos.HasValue || e.LeftButton != MouseButtonState.Pressed)
				return;
			var posNow = e.GetPosition(drawArea);
			// Adding each move's pixel delta to Shift pans the view with the cursor. Every
			// assignment redraws the canvas, and the anchor then moves to the current point.
			Shift += (posNow - pos.Value);
			pos = posNow;
		}

		private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed && Keyboard.Modifiers == ModifierKeys.None)
			{
				// Resets the pan and sets the zoom to 1, which is ten times the initial value.
				Shift = new Vector(0, 0); ;
				ZoomFactor = 1;
			}
		}

		private void UserControl_MouseLeave(object sender, MouseEventArgs e)
		{
			// Dropping the anchor on leave stops a drag from resuming when the cursor comes back.
			pos = null;
		}
	}
}
