/*
 * Draws a closed curve taken from a CircularProfileCurve as a small picture, and acts as one
 * choice in a group of such pictures. UpdateImage samples the curve, turns the samples into a
 * path, scales the path into the current size and renders it into a cached bitmap, m_Image.
 * OnRender only paints that bitmap. Every setter that changes the size, curve, brushes, fill or
 * checked state rebuilds the bitmap at once. IsChecked works like a radio group: checking one
 * control unchecks the other CircularProfileWpf children of its nearest ancestor Panel, and a left
 * click only ever checks.
 */
using ContentPresenter = System.Windows.Controls.ContentPresenter;
using DependencyObject = System.Windows.DependencyObject;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using UIElement = System.Windows.UIElement;
using SizeChangedInfo = System.Windows.SizeChangedInfo;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using DesignerProperties = System.ComponentModel.DesignerProperties;
using Canvas = System.Windows.Controls.Canvas;
using Panel = System.Windows.Controls.Panel;
using ValidationRules = System.Windows.Controls.ValidationRule;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using FrameworkElement = System.Windows.FrameworkElement;
using DependencyProperty = System.Windows.DependencyProperty;
using PropertyChangedCallback = System.Windows.PropertyChangedCallback;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using RoutedEventHandler = System.Windows.RoutedEventHandler;
using ImageSource = System.Windows.Media.ImageSource;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using System.Windows.Controls;
using System.Windows.Media;
using DentalBaseDotNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaktionslogik für CircularProfileWpf.xaml
    /// </summary>
    public partial class CircularProfileWpf : Canvas
    {
        /// <summary>
        /// Set only by OnRenderSizeChanged, so it stays 0×0 until the first layout and UpdateImage
        /// draws nothing before then.
        /// </summary>
        private Size m_Size = new Size(0, 0);

        /// <summary>
        /// The cached bitmap; null means it has to be rebuilt. UpdateImage clears it first, so a
        /// build that returns early leaves nothing to draw.
        /// </summary>
        private ImageSource m_Image;

        private Brush m_Foreground = new SolidColorBrush(DentalConfig.ConfigBase.ColorParams.GetColorWPFFromXamlOrConfig("CircularProfileWpfForegroundColor", "CircularProfileWpf.ForegroundColor"));
        /// <summary>
        /// Read with a different colour lookup than m_Foreground, though both calls pass the same
        /// second key.
        /// </summary>
        private Brush m_ForegroundChecked = new SolidColorBrush(DentalConfig.ConfigBase.ColorParams.GetColorWPFFreeformFromXamlOrConfig("CircularProfileWpfForegroundCheckedColor", "CircularProfileWpf.ForegroundColor"));


        private CircularProfileCurve m_Curve = CircularProfileCurve.Circle;
        /// <summary>
        /// Three states. The IsChecked setter treats null like true, but UpdateImage uses the
        /// checked brush only for true.
        /// </summary>
        private bool? m_IsChecked = null;

        private bool m_FillProfile = false;

        /// <summary>
        /// Both events are raised only from the IsChecked setter.
        /// </summary>
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        public CircularProfileWpf()
        {
            InitializeComponent();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // If the last build gave nothing, for example because the size was still zero, a
            // rebuild is tried again on every render.
            if (m_Image == null)
                UpdateImage();

            if (m_Image != null)
                drawingContext.DrawImage(m_Image, new System.Windows.Rect(0, 0, Width, Height));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            m_Size = sizeInfo.NewSize;
            // The image is rebuilt before the base call, so it already matches the new size.
            UpdateImage();

            base.OnRenderSizeChanged(sizeInfo);
        }

        /// <summary>
        /// Leaves m_Image null in design mode, at zero size, or when the curve returns 4 samples or
        /// fewer. Otherwise it ends with a bitmap of m_Size pixels and requests a repaint.
        /// </summary>
        private void UpdateImage()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            if (m_Image != null)
                m_Image = null;

            int width = (int)m_Size.Width;
            int height = (int)m_Size.Height;

            if (height <= 0 || width <= 0)
                return;

            System.Windows.Media.DrawingVisual drawingVisual = new System.Windows.Media.DrawingVisual();
            System.Windows.Media.DrawingContext drawingContext = drawingVisual.RenderOpen();

            try
            {
                // About one sample per pixel of the outline. For example, 40×30 gives 80 + 60 + 4
                // = 144 samples.
                int numSamples = width * 2 + height * 2 + 4;
                List<Vec3> samples = Curve.evaluateBySamping(numSamples);

                if (samples == null || samples.Count <= 4)
                    return;

                // The curve may return a different number of samples than asked for, so the actual
                // count is used from here on.
                numSamples = samples.Count;

                // The path starts at the last sample, so the first segment runs from the last
                // point to the first and the outline is closed.
                Point firstPoint = new Point(samples[numSamples - 1].x, samples[numSamples - 1].y);
                Point p0 = firstPoint;

                PathSegmentCollection pathSegments = new PathSegmentCollection(numSamples + 1);

                // The bounds start at 0 rather than at the first sample, so the origin always lies
                // inside them. Samples with x from 0.2 to 0.8 give an x range of 0.8, not 0.6.
                double minX = 0;
                double maxX = 0;

                double minY = 0;
                double maxY = 0;

                for (int i = 0; i < samples.Count; i++)
                {
                    Point p1 = new Point(samples[i].x, samples[i].y);

                    // The control point equals the segment's start point, so each quadratic
                    // segment is drawn as a straight line from the previous sample to this one.
                    pathSegments.Add(new QuadraticBezierSegment(firstPoint, p1, true));

                    minX = Math.Min(minX, p1.X);
                    maxX = Math.Max(maxX, p1.X);

                    minY = Math.Min(minY, p1.Y);
                    maxY = Math.Max(maxY, p1.Y);

                    firstPoint = p1;
                }

                PathFigure pathFigure = new PathFigure(p0, pathSegments, true);

                PathGeometry pathGeometry = new PathGeometry(new List<PathFigure>() { pathFigure } );

                double xGeometryRange = maxX - minX;
                double yGeometryRange = maxY - minY;

                // Scales the larger range to 70% of the control and puts the curve origin at the
                // centre. With x from -1 to 1 and a width of 100, the scale is 0.35 × 100 = 35 px
                // per unit, so the curve spans 15 to 85. X and y are scaled by width and height
                // separately, so a control that is not square stretches the curve.
                double maxGeometrySide = 0.7 / Math.Max(xGeometryRange, yGeometryRange);
                pathGeometry.Transform = new MatrixTransform(maxGeometrySide * width, 0, 0, maxGeometrySide * height, width * 0.5, height * 0.5);

                // Fills the whole bitmap with the Canvas Background before the outline is drawn.
                drawingContext.DrawRectangle(Background, new Pen(Background, 1.0), new System.Windows.Rect(0, 0, width, height));

                Brush foreground = (IsChecked == true && ForegroundChecked != null) ? ForegroundChecked : Foreground;
                drawingContext.DrawGeometry(m_FillProfile ? foreground : null, new Pen(foreground, 1.0), pathGeometry);
            }
            finally
            {
                // The context has to be closed before the visual is rendered into the bitmap. The
                // finally block also closes it on the early return above.
                drawingContext.Close();
            }

            // At 96 dpi, one pixel equals one device-independent unit, so the bitmap's size
            // matches m_Size.
            var bmp = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            m_Image = bmp;

            bmp.Clear();
            bmp.Render(drawingVisual);

            InvalidateVisual();
        }

        public CircularProfileCurve Curve
        {
            get => m_Curve;

            // There is no equality check, so every assignment rebuilds the image.
            set
            {
                m_Curve = value;
                UpdateImage();
            }
        }

        public Brush Foreground
        {
            get => m_Foreground;

            set
            {
                m_Foreground = value;
                UpdateImage();
            }
        }

        public Brush ForegroundChecked
        {
            get => m_ForegroundChecked;

            set
            {
                m_ForegroundChecked = value;
                UpdateImage();
            }
        }

        public double Ellipticity
        {
            get => Curve.Ellipticity;

            set
            {
                // Changes the curve held in m_Curve and then rebuilds. The same holds for
                // Circularity, ExcentricX and ExcentricY.
                m_Curve.Ellipticity = value;
                UpdateImage();
            }
        }

        public bool? IsChecked
        {
            get => m_IsChecked;

            set
            {
                // An assignment equal to the current value is ignored, whether null or not. Any
                // change goes through the branches below.
                if (m_IsChecked == null && value == null)
                    return;

                if (value != null && value == m_IsChecked)
                    return;

                m_IsChecked = value;

                // Both true and null take this branch: sibling profiles are unchecked, and then
                // Checked is raised for this control.
                if (IsChecked != false)
                {
                    List<CircularProfileWpf> changedProfiles = new List<CircularProfileWpf>();

                    // Walks up the parents to the first Panel and looks only at that Panel's
                    // direct children. Without a Panel ancestor, no sibling is changed.
                    for (FrameworkElement parent = Parent as FrameworkElement; parent != null; parent = parent.Parent as FrameworkElement)
                    {
                        if (parent is Panel)
                        {
                            foreach (UIElement c in (parent as Panel).Children)
                            {
                                if (c is CircularProfileWpf)
                                {
                                    CircularProfileWpf control = c as CircularProfileWpf;

                                    if (control != this && control.m_IsChecked != false)
                                    {
                                        // The sibling's field is set directly rather than its
                                        // setter, so the sibling does not search the group again.
                                        // Its Unchecked event is raised below, after all siblings
                                        // have been updated.
                                        control.m_IsChecked = false;
                                        control.UpdateImage();
                                        changedProfiles.Add(control);
                                    }
                                }
                            }

                            break;
                        }
                    }

                    UpdateImage();

                    // Order of events: first Unchecked on each changed sibling, then Checked on
                    // this control, both after every image has been rebuilt.
                    foreach (CircularProfileWpf p in changedProfiles)
                    {
                        if (p.Unchecked != null)
                            p.Unchecked(p, new RoutedEventArgs());
                    }

                    if (Checked != null)
                        Checked(this, new RoutedEventArgs());
                }
                else
                {
                    // Unchecking changes only this control, so the group may end up with none
                    // checked.
                    UpdateImage();

                    if (Unchecked != null)
                        Unchecked(this, new RoutedEventArgs());
                }
            }
        }

        public double Circularity
        {
            get => Curve.Circularity;

            set
            {
                m_Curve.Circularity = value;
                UpdateImage();
            }
        }

        public double ExcentricX
        {
            get => Curve.ExcentricX;

            set
            {
                m_Curve.ExcentricX = value;
                UpdateImage();
            }
        }

        public double ExcentricY
        {
            get => Curve.ExcentricY;

            set
            {
                m_Curve.ExcentricY = value;
                UpdateImage();
            }
        }

        public bool FillProfile
        {
            get => m_FillProfile;
            
            set
            {
                // Unlike the other setters, an unchanged value causes no rebuild.
                if (m_FillProfile == value)
                    return;

                m_FillProfile = value;
                UpdateImage();
            }
        }

        /// <summary>
        /// Only a press of the left button counts.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            // A false or null value becomes true, because !GetValueOrDefault(false) is then
            // !false. A control that is already checked stays checked, so a click never unchecks.
            if (IsChecked != true)
                IsChecked = !IsChecked.GetValueOrDefault(false);
        }
    }
}
