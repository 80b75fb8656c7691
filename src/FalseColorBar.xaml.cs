/*
 * Draws a horizontal false-color scale on a WPF Canvas. UpdateImage fills one row of pixel colors
 * across the clamped value range and copies it into every row. It composites that with a
 * background strip and, when crisp mode is off, the labels, into a cached bitmap. OnRender paints
 * the cached bitmap and, in crisp mode, draws the labels on top at render time through DrawLabels.
 * Almost every property setter rebuilds the cache. The layout (separate numbers, half height or
 * full height) comes from ApplicationSettings and is re-read on every rebuild.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfigControl;
using DentalData;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LineSegment = System.Windows.Media.LineSegment;
using System.Windows.Media.Imaging;
using static DentalData.Config;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for FalseColorBar.xaml
    /// </summary>
    public partial class FalseColorBar : Canvas
    {
        /// <summary>
        /// Maps a value V within minV..maxV to a color, and the inverted flag selects the reversed
        /// scale. UpdateImage calls it once per pixel column.
        /// </summary>
        public delegate System.Drawing.Color FalseColorBarColorFunctionDelegate(double V, double minV, double maxV, bool inverted);
        /// <summary>
        /// Starts as the full native scale and can be swapped through FalseColorBarColorFunction,
        /// which rebuilds the image.
        /// </summary>
        private FalseColorBarColorFunctionDelegate _FalseColorBarColorFunction = FalseColorNative;

        /// <summary>
        /// Translation keys used when FalseColorBarLeftLabelKeyword or
        /// FalseColorBarRightLabelKeyword is null.
        /// </summary>
        private const string _falseColorBarLeftLabelDefaultKeyword = "FalseColorBarLeftText";
        private const string _falseColorBarRightLabelDefaultKeyword = "FalseColorBarRightText";

        /// <summary>
        /// Cached rendered bar. Null means it must be rebuilt, which OnRender checks before
        /// drawing.
        /// </summary>
        private ImageSource m_Image;
        /// <summary>
        /// Evaluated once per instance. When true, UpdateImage and the visibility handler return at
        /// once and OnRender skips crisp labels.
        /// </summary>
        [field: NonSerialized()] private bool _IsInDesignMode = System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject());

        /// <summary>
        /// Fixed when the instance is created: 10 in the designer, otherwise 8 if separate numbers
        /// are on, else 10. A later change of that setting does not alter it unless ValueFontSize
        /// is assigned.
        /// </summary>
        private int _ValueFontSize = System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()) ? 10 : (ApplicationSettings.FalseColorBarShowSeperateNumbers ? 8 : 10);
        private int _ValueFontSpacing = 10;
        /// <summary>
        /// Number of decimals every printed value is rounded to. It is also the zero count in the
        /// format used to measure label width.
        /// </summary>
        private int _ValueFontDecimals = 2;

        /// <summary>
        /// Last size reported by OnRenderSizeChanged. It stays (0,0) until then, so TotalWidth and
        /// TotalHeight fall back to ActualWidth and ActualHeight.
        /// </summary>
        private Size m_Size = new Size(0, 0);

        /// <summary>
        /// Writing these public fields directly skips the image rebuild that the matching property
        /// setters perform.
        /// </summary>
        public double _MinValue;
        /// <summary>
        /// The infinite defaults mean no clamping. The drawn range is max(MinValue,
        /// MinValueClamped) to min(MaxValue, MaxValueClamped), e.g. Min 0, Max 10, MinClamped 2
        /// shows 2..10.
        /// </summary>
        public double _MinValueClamped = Double.NegativeInfinity;
        public double _MaxValue = 1;
        public double _MaxValueClamped = Double.PositiveInfinity;
        public bool _Inverted;

        public double _Value;

        /// <summary>
        /// Starts at double.MaxValue, which fails the strict MinValue &lt; CurrentValue &lt;
        /// MaxValue test in DrawLabels, so no marker appears until a real value is set.
        /// </summary>
        private double _CurrentValue = Double.MaxValue;
        private bool _ShowCurrentValueMarker;

        private bool _IsDistanceToAntagonist;
        /// <summary>
        /// Holds at most one lock object while the bar is visible. It is created and released by
        /// FalseColorBar_IsVisibleChanged and released when IsDistanceToAntagonist is set to true.
        /// </summary>
        private DistanceToAntagonistVisualizationLock _DistanceToAntagonistTemporaryDisabledLock;

        public FalseColorBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Counts decimal places up to three by shifting the absolute value left one digit at a
        /// time until it is whole. For example, 2.5 gives 1 and 0.125 gives 3. Anything still
        /// fractional after three shifts returns 4.
        /// </summary>
        public int GetDecimalsOfValue(double v)
        {
            v = Math.Abs(v);

            // Exact whole numbers, including 0, return 0 without entering the loop.
            if (v - Math.Truncate(v) == 0) return 0; // v is integer   

            int i = 1;
            i = 1;

            // When no shift makes v whole, the loop ends with i equal to 4, which is returned.
            for (; i < 4; i++)
            {
                v = v * 10;

                if (v == Math.Truncate(v))
                    return i;
            }

            return i;
        }

        /// <summary>
        /// Picks the inverted or normal full false-color scale from DentalBaseNatives by the
        /// inverted flag.
        /// </summary>
        public static System.Drawing.Color FalseColorNative(double V, double minV, double maxV, bool inverted)
        {
            if (inverted) return DentalBaseNatives.FalseColorInv(V, minV, maxV);

            return DentalBaseNatives.FalseColor(V, minV, maxV);
        }

        /// <summary>
        /// Same selection as FalseColorNative, but for the scale variant without green.
        /// </summary>
        public static System.Drawing.Color FalseColoreWithoutGreenNative(double V, double minV, double maxV, bool inverted)
        {
            if (inverted) return DentalBaseNatives.FalseColorWithoutGreenInv(V, minV, maxV);

            return DentalBaseNatives.FalseColorWithoutGreen(V, minV, maxV);
        }

        /// <summary>
        /// Same selection, for the scale variant whose cyan sits at zero.
        /// </summary>
        public static System.Drawing.Color FalseColorCyanMappedToZero(double V, double minV, double maxV, bool inverted)
        {
            if (inverted) return DentalBaseNatives.FalseColorCyanMappedToZeroInv(V, minV, maxV);

            return DentalBaseNatives.FalseColorCyanMappedToZero(V, minV, maxV);
        }

        /// <summary>
        /// Assigning a new color function rebuilds the cached bitmap at once.
        /// </summary>
        public FalseColorBarColorFunctionDelegate FalseColorBarColorFunction
        {
            get { return _FalseColorBarColorFunction; }
            set
            {
                _FalseColorBarColorFunction = value;
                UpdateImage();
            }
        }
        public bool AllowFalseColorBarShowXNullPosition { get; set; }
        public bool UserDefinedNumberOfIntervals { get; set; }
        /// <summary>
        /// True only when the setting and AllowFalseColorBarShowXNullPosition are both on and the
        /// clamped range reaches past ±0.005 on both sides. For example, -1..2 qualifies, while
        /// 0..2 or -0.004..2 does not.
        /// </summary>
        public bool IsFalseColorBarShowXNullPosition => ApplicationSettings.FalseColorBarShowXNullPosition && AllowFalseColorBarShowXNullPosition && Math.Max(MinValue, MinValueClamped) < -0.005 && Math.Min(MaxValue, MaxValueClamped) > 0.005;

        /// <summary>
        /// Show the label for the restriction value on the left side of the QSB.
        /// </summary>
        public bool IsFalseColorBarShowLeftLabel { get; set; }

        /// <summary>
        /// Show the label for the restriction value on the right side of the QSB.
        /// </summary>
        public bool IsFalseColorBarShowRightLabel { get; set; }

        /// <summary>
        /// Show the label(s) for the restriction values on the left and right side of the QSB.
        /// </summary>
        public bool IsFalseColorBarLeftLabelVisible { get { return IsFalseColorBarShowXNullPosition || (ApplicationSettings.FalseColorBarShowLabelsForIntersectionsOnlyAndProximity && IsFalseColorBarShowLeftLabel); } }
        public bool IsFalseColorBarRightLabelVisible { get { return IsFalseColorBarShowXNullPosition || (ApplicationSettings.FalseColorBarShowLabelsForIntersectionsOnlyAndProximity && IsFalseColorBarShowRightLabel); } }

        /// <summary>
        /// A true value switches the tick loop in DrawLabels to step-list termination and reserves
        /// room for the side labels.
        /// </summary>
        public bool IsFalseColorBarAnyLabelVisible { get { return IsFalseColorBarLeftLabelVisible || IsFalseColorBarRightLabelVisible; } }

        /// <summary>
        /// A null keyword falls back to the default translation key constants above.
        /// </summary>
        public string FalseColorBarLeftLabelKeyword { get; set; }
        public string FalseColorBarRightLabelKeyword { get; set; }

        private bool IsFalseColorBarShowCurrentValueMarker => ApplicationSettings.FalseColorBarShowCurrentValueMarker;
        private bool IsFalseColorBarShowSeperateNumbers => ApplicationSettings.FalseColorBarShowSeperateNumbers;
        /// <summary>
        /// The layouts take precedence in order: separate numbers first, then half height, which
        /// also requires text labels, otherwise full height.
        /// </summary>
        private bool IsFalseColorBarShowHalfHeight => !IsFalseColorBarShowSeperateNumbers && !NoTextLabels && ApplicationSettings.FalseColorBarShowHalfHeight;
        /// <summary>
        /// Outlines apply only in the full-height layout, and only the crisp-mode call in OnRender
        /// passes this value to DrawLabels.
        /// </summary>
        private bool IsDrawingOutlines => !IsFalseColorBarShowSeperateNumbers && !IsFalseColorBarShowHalfHeight && ApplicationSettings.OutlineMeasurementLabels;

        public bool NoTextLabels { get; set; }

        /// <summary>
        /// Takes the larger of the last render size and ActualWidth, truncated to whole pixels,
        /// because either may lag the other during layout.
        /// </summary>
        private int TotalWidth => (int)Math.Max(m_Size.Width, ActualWidth);
        private int TotalHeight => (int)Math.Max(m_Size.Height, ActualHeight);

        /// <summary>
        /// Height of the colored band. For a 40-pixel-high bar this is 12 with separate numbers, 20
        /// with half height, otherwise 40.
        /// </summary>
        private int BitMapHeight
        {
            get
            {
                if (IsFalseColorBarShowSeperateNumbers) return (int)(TotalHeight * 0.3);

                if (IsFalseColorBarShowHalfHeight) return (int)(TotalHeight * 0.5);

                return TotalHeight;
            }
        }

        /// <summary>
        /// Rebuilds m_Image: one row of colors across the clamped range, replicated into a Pbgra32
        /// buffer, drawn with the optional background strip and baked labels, then rendered to a
        /// 96-DPI bitmap.
        /// </summary>
        private void UpdateImage()
        {
            if (_IsInDesignMode) return;

            // Clearing first means any early return below leaves m_Image null, so the next
            // OnRender tries again.
            if (m_Image != null)
                m_Image = null;

            // Equal bounds would give a zero span and divide by zero when values are mapped to
            // pixels.
            if (MinValue == MaxValue) return;

            int totalWidth = TotalWidth;
            int totalHeight = TotalHeight;

            // Before layout, or while collapsed, there is no area to fill.
            if (totalHeight <= 0 || totalWidth <= 0) return;

            PixelFormat pixelFormat = PixelFormats.Pbgra32;
            // Bytes per row, rounded up to whole bytes. Pbgra32 has 32 bits per pixel, so a
            // 200-pixel width gives 800.
            int pixelStride = (totalWidth * pixelFormat.BitsPerPixel + 7) / 8;
            byte[] bitmapStorage = new byte[pixelStride * totalHeight];

            //Calculate the colors necessary and store i for a line. Then ciru them array around.

            System.Drawing.Color[] lineColors = new System.Drawing.Color[totalWidth];

            double V;
            // Span and start of the clamped range. Every column value is derived from these two.
            double deltaV = (Math.Min(MaxValue, MaxValueClamped) - Math.Max(MinValue, MinValueClamped));
            double startV = Math.Max(MinValue, MinValueClamped);

            for (int x = 0; x < totalWidth; x++)
            {
                // Column x maps linearly from startV, so the last column stays one step below the
                // upper bound. For example, range 0..1 over 100 columns gives x=50 → 0.5.
                V = (deltaV * ((double)x / (double)totalWidth)) + startV;
                // The color function receives the unclamped MinValue and MaxValue, so a clamped
                // bar shows a slice of the full scale rather than a rescaled one.
                lineColors[x] = FalseColorBarColorFunction(V, MinValue, MaxValue, Inverted);
            }

            // Every row gets the same colors, so the full buffer is one row repeated totalHeight
            // times.
            for (int uy = 0; uy < totalHeight; uy++)
            {
                for (int ux = 0; ux < totalWidth; ux++)
                {
                    var col = lineColors[ux];
                    // Row offset plus 4 bytes per pixel, written in the B, G, R, A order that
                    // Pbgra32 expects.
                    var position = uy * pixelStride + ((ux * pixelFormat.BitsPerPixel + 7) / 8);
                    bitmapStorage[position + 0] = col.B;
                    bitmapStorage[position + 1] = col.G;
                    bitmapStorage[position + 2] = col.R;
                    bitmapStorage[position + 3] = col.A;
                }
            }

            int bitmapHeight = BitMapHeight;
            // Takes only the first bitmapHeight rows of the buffer. Since all rows are identical,
            // this is the same band at a reduced height.
            var bitmapSource = BitmapSource.Create(totalWidth, bitmapHeight, 96d, 96d, pixelFormat, null, bitmapStorage, pixelStride);
            var drawingVisual = new DrawingVisual();
            var drawingContext = drawingVisual.RenderOpen();
            // With separate numbers the band is pushed below the text strip. In half height it
            // covers only the upper bitmapHeight pixels.
            var imageRect = new Rect(0, IsFalseColorBarShowSeperateNumbers ? totalHeight - bitmapHeight : 0, totalWidth, IsFalseColorBarShowHalfHeight ? bitmapHeight : totalHeight);
            // The strip above the band, where separate-numbers mode prints values on
            // BackgroundBrush.
            var textRect = new Rect(0, 0, totalWidth, (totalHeight - bitmapHeight));

            // FindResource throws if BackgroundBrush is not found in the resource lookup.
            if (IsFalseColorBarShowSeperateNumbers)
                drawingContext.DrawRectangle((Brush)FindResource("BackgroundBrush"), null, textRect);

            drawingContext.DrawImage(bitmapSource, imageRect);

            // Outside crisp mode, labels are baked into the cached bitmap without outlines and
            // scale with it. In crisp mode, OnRender draws them instead.
            if (!ApplicationSettings.FalseColorBarCrispRenderingMode)
                DrawLabels(drawingContext, false);

            drawingContext.Close();
            // The bitmap is fixed at 96 DPI and the current integer size. OnRender stretches it to
            // ActualWidth by ActualHeight.
            m_Image = new RenderTargetBitmap(totalWidth, totalHeight, 96, 96, PixelFormats.Pbgra32);
            ((RenderTargetBitmap)m_Image).Render(drawingVisual);

            // Schedules OnRender so the new bitmap is painted.
            this.InvalidateVisual();
        }

        /// <summary>
        /// Draws end ticks, interval ticks and numbers, the optional zero marker and side labels,
        /// and the current-value marker. Values map to x as (v - clamped start) / span * width. It
        /// is called from UpdateImage for baked labels or from OnRender in crisp mode.
        /// </summary>
        private void DrawLabels(DrawingContext drawingContext, bool drawOutlines)
        {
            if (MinValue == MaxValue)
                return;

            int totalWidth = TotalWidth;
            int totalHeight = TotalHeight;

            if (totalHeight <= 0 || totalWidth <= 0) return;

            var cfg = ApplicationSettings;

            // Despite the name, globalMinValue holds the span of the clamped range, and the offset
            // holds its lower bound.
            double globalMinValue = Math.Min(MaxValue, MaxValueClamped) - Math.Max(MinValue, MinValueClamped);
            double globalMinValueOffsetClamped = Math.Max(MinValue, MinValueClamped);
            int bitmapHeight = BitMapHeight;

            // The DPI factor passed to FormattedText so text is measured and laid out for the
            // current display.
            var pixelScaling = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            bool isFalseColorBarShowSeperateNumbers = cfg.FalseColorBarShowSeperateNumbers;
            bool isFalseColorBarShowHalfHeight = IsFalseColorBarShowHalfHeight;

            // A font size of zero or less draws nothing at all, not even the current-value marker.
            if (_ValueFontSize > 0)
            {
                Typeface typeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Medium);
                Typeface typefaceOutline = null;

                double outlineThickness = cfg.FalseColorBarTextOutlineThickness;

                if (drawOutlines)
                {
                    int fontWeightInt = cfg.FalseColorBarTextOutlineFontWeight;
                    // Accepts only weights 1 to 999, the OpenType weight range. Anything else
                    // falls back to Black.
                    FontWeight fontWeight = (fontWeightInt >= 1 && fontWeightInt <= 999) ? FontWeight.FromOpenTypeWeight(fontWeightInt) : FontWeights.Black;
                    typefaceOutline = new Typeface(new FontFamily("Arial"), FontStyles.Normal, fontWeight, FontStretches.Medium);
                }
                else
                {
                    // Despite its name, typefaceOutline is also the typeface of every tick number.
                    // Only the side labels use the bold typeface.
                    typefaceOutline = new Typeface("Arial");
                }

                // Numbers in the separate strip use the theme TextBrush. Numbers over the colored
                // band are white.
                Brush textBrush = isFalseColorBarShowSeperateNumbers ? (Brush)FindResource("TextBrush") : new SolidColorBrush(Colors.White);
                // Captured before the half-height override, so the side labels and the zero marker
                // keep this brush while tick numbers switch to MaterialDesignBody.
                Brush textBrushWithOptionalMaterialDesignColoring = textBrush;
                if (isFalseColorBarShowHalfHeight)
                {
                    var material = TryFindResource("MaterialDesignBody") as Brush;
                    if (material != null)
                        textBrush = material;
                }
                Brush textOutlineBrush = new SolidColorBrush(Colors.Black);

                int valueTextSize = _ValueFontSize;
                Pen tickPen = new Pen(new SolidColorBrush(Colors.White), 1);

                int maxValueTextWidth = 0;

                // Builds "0." followed by one zero per decimal, e.g. "0.00" for 2. It is used only
                // for the width samples below.
                string formatString = "0.";
                for (int i = 0; i < _ValueFontDecimals; i++)
                    formatString = formatString + "0";

                // The sample values are MinValue and MaxValue moved outward by Math.PI and
                // formatted with that pattern. The wider of the two results sets the slot width
                // reserved per number.
                FormattedText minValueText = new FormattedText(Math.Round(MinValue - Math.PI, _ValueFontDecimals).ToString(formatString), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize, textBrush, pixelScaling);
                FormattedText maxValueText = new FormattedText(Math.Round(MaxValue + Math.PI, _ValueFontDecimals).ToString(formatString), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize, textBrush, pixelScaling);

                // Rounded up plus one pixel, e.g. 27.3 becomes 29.
                maxValueTextWidth = (int)Math.Ceiling(Math.Max(minValueText.WidthIncludingTrailingWhitespace, maxValueText.WidthIncludingTrailingWhitespace)) + 1;

                int totalTicks = 0;
                double tickValue = 0;

                double tickTop = isFalseColorBarShowSeperateNumbers ? totalHeight - bitmapHeight : 0;
                // Ticks span the band: bottom of the bar in separate mode, bitmapHeight in half
                // height, otherwise stopping above the number row at the bottom.
                double tickBottom = isFalseColorBarShowSeperateNumbers ? (double)totalHeight : isFalseColorBarShowHalfHeight ? bitmapHeight : totalHeight - valueTextSize;

                // With totalTicks still 0, this is exactly the clamped lower bound.
                tickValue = (totalTicks * (globalMinValue / totalWidth)) + globalMinValueOffsetClamped;

                string text = Math.Round(tickValue, _ValueFontDecimals).ToString();

                FormattedText startTickText = new FormattedText((text), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize, textBrush, pixelScaling);

                // End ticks and their numbers appear only in automatic mode without the zero
                // marker.
                if (!UserDefinedNumberOfIntervals && !IsFalseColorBarShowXNullPosition)
                {
                    drawingContext.DrawLine(tickPen, new Point(0, tickTop), new Point(0, tickBottom));

                    if (!NoTextLabels)
                    {
                        // Numbers sit at the top strip in separate mode, otherwise on the bottom
                        // row.
                        Point startTickTextPoint = new Point(0, isFalseColorBarShowSeperateNumbers ? (double)1 : totalHeight - valueTextSize);

                        if (drawOutlines)
                        {
                            FormattedText startTickTextOutlineText = new FormattedText(startTickText.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize, textOutlineBrush, pixelScaling);
                            DrawShadowedText(drawingContext, startTickTextPoint, startTickText, startTickTextOutlineText, outlineThickness);
                        }
                        else
                        {
                            drawingContext.DrawText(startTickText, startTickTextPoint);
                        }
                    }
                }

                // From here totalTicks holds the left limit for interval ticks: one number slot
                // plus spacing.
                totalTicks = totalTicks + maxValueTextWidth + _ValueFontSpacing;

                int endTickX = totalWidth;
                double endTickValue = 0;

                // With endTickX equal to totalWidth, this is the clamped upper bound.
                endTickValue = (endTickX * (globalMinValue / totalWidth)) + globalMinValueOffsetClamped;
                text = Math.Round(endTickValue, _ValueFontDecimals).ToString();

                FormattedText endTickText = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize, textBrush, pixelScaling);

                if (!UserDefinedNumberOfIntervals && !IsFalseColorBarShowXNullPosition)
                {
                    drawingContext.DrawLine(tickPen, new Point(totalWidth - 1, tickTop), new Point(totalWidth - 1, tickBottom));

                    if (!NoTextLabels)
                    {
                        // Right-aligned so the last number ends at the bar's edge.
                        Point endTickTextPoint = new Point(totalWidth - endTickText.WidthIncludingTrailingWhitespace, isFalseColorBarShowSeperateNumbers ? (double)1 : totalHeight - valueTextSize);

                        if (drawOutlines)
                        {
                            FormattedText endTickTextOutlineText = new FormattedText(endTickText.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize, textOutlineBrush, pixelScaling);
                            DrawShadowedText(drawingContext, endTickTextPoint, endTickText, endTickTextOutlineText, outlineThickness);
                        }
                        else
                        {
                            drawingContext.DrawText(endTickText, endTickTextPoint);
                        }
                    }
                }

                // Right limit for interval ticks. Only the available width endTickX - totalTicks
                // is used, in levelMax.
                endTickX = endTickX - maxValueTextWidth + _ValueFontSpacing;

                // Pixel of value 0. For range -1..3 on 400 pixels it is 100. It can be negative or
                // beyond the width when 0 is outside the range.
                int zeroPosition = (int)((0 - globalMinValueOffsetClamped) / globalMinValue * totalWidth);

                double labelsLeftMargin = 3;
                double leftLabelWidth = 0;
                double rightLabelWidth = 0;

                if (IsFalseColorBarAnyLabelVisible)
                {
                    // The "0" and the side labels use one point larger than the tick numbers.
                    FormattedText labelOriginText = new FormattedText("0", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize + 1, textBrush, pixelScaling);
                    FormattedText labelLeftText = new FormattedText(ConfigBase.Translation[FalseColorBarLeftLabelKeyword ?? _falseColorBarLeftLabelDefaultKeyword], CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, valueTextSize + 1, textBrushWithOptionalMaterialDesignColoring, pixelScaling);
                    FormattedText labelRightText = new FormattedText(ConfigBase.Translation[FalseColorBarRightLabelKeyword ?? _falseColorBarRightLabelDefaultKeyword], CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, valueTextSize + 1, textBrushWithOptionalMaterialDesignColoring, pixelScaling);

                    leftLabelWidth = IsFalseColorBarLeftLabelVisible ? labelLeftText.WidthIncludingTrailingWhitespace : 0;
                    rightLabelWidth = IsFalseColorBarRightLabelVisible ? labelRightText.WidthIncludingTrailingWhitespace : 0;

                    // Half the width of the "0" label, truncated. For a width of 7 this is 3, so
                    // the marker base spans ±9 pixels.
                    int labelOriginRect = (int)((Math.Ceiling(labelOriginText.WidthIncludingTrailingWhitespace)) / 2);

                    if (IsFalseColorBarShowXNullPosition)
                    {
                        // A filled triangle whose apex sits above the number row at the zero pixel
                        // and whose base lies on the top edge, or on the bottom edge in separate
                        // mode.
                        Point tickTextOriginSegmentStartPoint = new Point(zeroPosition, totalHeight - valueTextSize - 1);
                        LineSegment[] tickRegionLabelMarker = new LineSegment[] {
                            new LineSegment(new Point(zeroPosition - labelOriginRect * 3, isFalseColorBarShowSeperateNumbers ? totalHeight : 0),true),
                            new LineSegment(new Point(zeroPosition + labelOriginRect * 3, isFalseColorBarShowSeperateNumbers ? totalHeight : 0),true)
                        };

                        PathFigure myPathFigure = new PathFigure(
                            tickTextOriginSegmentStartPoint,
                            tickRegionLabelMarker,
                            true);

                        PathGeometry zeroMarkerGeometry = new PathGeometry(new PathFigure[] { myPathFigure });
                        drawingContext.DrawGeometry(textBrushWithOptionalMaterialDesignColoring, null, zeroMarkerGeometry);
                    }

                    if (!NoTextLabels)
                    {
                        Point labelOriginTextPoint = new Point(zeroPosition - labelOriginRect, isFalseColorBarShowSeperateNumbers ? 1 : totalHeight - valueTextSize - 1);
                        // The left label starts 3 pixels in. The right label is right-aligned with
                        // the same margin. Both sit at the top, or at the bottom in separate mode.
                        Point labelLeftTextPoint = new Point(labelsLeftMargin, isFalseColorBarShowSeperateNumbers ? totalHeight - valueTextSize - 1 : 1);
                        Point labelRightTextPoint = new Point(totalWidth - rightLabelWidth - labelsLeftMargin, isFalseColorBarShowSeperateNumbers ? totalHeight - valueTextSize - 1 : 1);

                        if (drawOutlines)
                        {
                            if (IsFalseColorBarShowXNullPosition)
                            {
                                FormattedText labelOriginTextOutlineText = new FormattedText(labelOriginText.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize + 1, textOutlineBrush, pixelScaling);
                                DrawShadowedText(drawingContext, labelOriginTextPoint, labelOriginText, labelOriginTextOutlineText, outlineThickness);
                            }

                            if (IsFalseColorBarLeftLabelVisible)
                            {
                                FormattedText labelLeftTextOutlineText = new FormattedText(labelLeftText.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, valueTextSize + 1, textOutlineBrush, pixelScaling);
                                DrawShadowedText(drawingContext, labelLeftTextPoint, labelLeftText, labelLeftTextOutlineText, outlineThickness);
                            }

                            if (IsFalseColorBarRightLabelVisible)
                            {
                                FormattedText labelRightTextOutlineText = new FormattedText(labelRightText.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, valueTextSize + 1, textOutlineBrush, pixelScaling);
                                DrawShadowedText(drawingContext, labelRightTextPoint, labelRightText, labelRightTextOutlineText, outlineThickness);
                            }
                        }
                        else
                        {
                            if (IsFalseColorBarShowXNullPosition)
                                drawingContext.DrawText(labelOriginText, labelOriginTextPoint);

                            if (IsFalseColorBarLeftLabelVisible)
                                drawingContext.DrawText(labelLeftText, labelLeftTextPoint);

                            if (IsFalseColorBarRightLabelVisible)
                                drawingContext.DrawText(labelRightText, labelRightTextPoint);
                        }
                    }
                }

                // Breadth-first bisection queue. Each entry holds an interval and a depth, and its
                // midpoint becomes the next tick.
                var queue = new Queue<UnitTextHelper>();

                UnitTextHelper unitText;
                unitText.vMax = endTickValue;
                unitText.vMin = tickValue;
                unitText.level = 0;

                queue.Enqueue(unitText);

                // Estimates how many bisection levels fit. For example, width 400, slot 30,
                // spacing 10 gives an available 380 - 40 = 340 and a divisor 30 + 22 = 52. Floor 6
                // gives log2 ≈ 2.58, so levelMax is 2, which allows up to 7 midpoints.
                int levelMax = Math.Abs((int)(Math.Log(Math.Max(Math.Floor((endTickX - totalTicks) / (double)(maxValueTextWidth + ((_ValueFontSpacing + 1) * 2))), 1), 2)));

                // User-defined mode uses 8 equal raw steps. Otherwise Interval picks up to 5
                // rounded steps. The list drives ticks when intervals are user-defined or the zero
                // marker is on.
                List<double> step = UserDefinedNumberOfIntervals ? IntervalWithoutRounding(10, tickValue, endTickValue) : Interval(7, tickValue, endTickValue);
                int numStep = step.Count;

                // Half the average spacing between steps. Ticks closer than this to the zero
                // marker are suppressed.
                double halfDiv = ((double)totalWidth / (double)numStep) / 2.0;

                bool canDrawZero = IsFalseColorBarShowXNullPosition == false;
                bool isLabelProximityModeActive = IsFalseColorBarAnyLabelVisible == false;

                // With user intervals or any side label, the loop runs while steps remain.
                // Otherwise it runs while the queue has entries.
                while (UserDefinedNumberOfIntervals || IsFalseColorBarAnyLabelVisible ? step.Count > 0 : queue.Count > 0)
                {
                    // If side labels are visible without the zero marker, steps are never
                    // consumed, so this break on an empty queue is what ends the loop.
                    if (queue.Count <= 0)
                        break;

                    unitText = queue.Dequeue();

                    // Entries deeper than levelMax are dropped without children, which drains the
                    // queue. In step-list modes this caps the drawn steps at 2^(levelMax+1)-1.
                    if (unitText.level <= levelMax)
                    {
                        // In step-list modes the next step is taken in order, NaN when empty.
                        // Otherwise the interval midpoint is used.
                        double value = (UserDefinedNumberOfIntervals || IsFalseColorBarShowXNullPosition) ? step.DefaultIfEmpty(double.NaN).First() : (unitText.vMax + unitText.vMin) * 0.5;

                        if (!double.IsNaN(value))
                        {
                            if (UserDefinedNumberOfIntervals || IsFalseColorBarShowXNullPosition)
                                step.RemoveAt(0);

                            // Same linear value-to-pixel mapping as the zero position.
                            int position = (int)((value - globalMinValueOffsetClamped) / globalMinValue * totalWidth);

                            string stepText = Math.Round(value, _ValueFontDecimals).ToString();
                            FormattedText intervalText = new FormattedText(stepText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize, textBrush, pixelScaling);

                            int widthCounter = (int)Math.Ceiling(intervalText.WidthIncludingTrailingWhitespace);
                            int widthPosition = position - widthCounter / 2;

                            // Compares pixel magnitudes against halfDiv. For example, with zero at
                            // 100, position 130 and halfDiv 50, the distance 30 is too close.
                            var isPositionWideEnoughAwayFromOriginMarker = Math.Abs(Math.Abs(zeroPosition) - Math.Abs(position)) > halfDiv;
                            // Accepts positions outside the 3-pixel margins or between the end of
                            // the left label and the start of the right label.
                            var isInPositionBeforeFirstLabelEndOrAfterNextLabelStart = position < labelsLeftMargin || position > totalWidth - labelsLeftMargin || (position > labelsLeftMargin + leftLabelWidth && position < totalWidth - rightLabelWidth - labelsLeftMargin);

                            // A tick needs to be clear of the zero marker and, when side labels
                            // are shown, outside their area.
                            if ((canDrawZero || isPositionWideEnoughAwayFromOriginMarker) && (isLabelProximityModeActive || isInPositionBeforeFirstLabelEndOrAfterNextLabelStart))
                            {
                                if (canDrawZero || isPositionWideEnoughAwayFromOriginMarker)
                                {
                                    drawingContext.DrawLine(tickPen, new Point(position, tickTop), new Point(position, tickBottom));
                                }
                                else if (!isInPositionBeforeFirstLabelEndOrAfterNextLabelStart && isFalseColorBarShowSeperateNumbers)
                                {
                                    drawingContext.DrawLine(tickPen, new Point(position, totalHeight - bitmapHeight), new Point(position, totalHeight - valueTextSize - 1));
                                }
                            }

                            // The number checks only clearance from the zero marker, not the
                            // side-label area.
                            if (!NoTextLabels && (canDrawZero || isPositionWideEnoughAwayFromOriginMarker))
                            {
                                // Separate mode places the number just right of the tick in the
                                // top strip. Otherwise it is centered under the tick on the bottom
                                // row.
                                Point tickTextPoint = new Point(isFalseColorBarShowSeperateNumbers ? position - 2 : widthPosition, isFalseColorBarShowSeperateNumbers ? 1 : totalHeight - valueTextSize);

                                if (drawOutlines)
                                {
                                    FormattedText intervalTextOutlineText = new FormattedText(intervalText.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typefaceOutline, valueTextSize, textOutlineBrush, pixelScaling);
                                    DrawShadowedText(drawingContext, tickTextPoint, intervalText, intervalTextOutlineText, outlineThickness);
                                }
                                else
                                {
                                    drawingContext.DrawText(intervalText, tickTextPoint);
                                }
                            }

                            // Children always span from the range ends, yet the midpoints still
                            // fall on dyadic fractions: 1/2, then 1/4 and 3/4, then 1/8, 5/8, 3/8
                            // and 7/8.
                            UnitTextHelper leftSideText;
                            leftSideText.vMax = value;
                            leftSideText.vMin = tickValue;
                            leftSideText.level = unitText.level + 1;

                            UnitTextHelper rightSideText;
                            rightSideText.vMax = endTickValue;
                            rightSideText.vMin = value;
                            rightSideText.level = unitText.level + 1;

                            queue.Enqueue(leftSideText);
                            queue.Enqueue(rightSideText);
                        }
                    }
                }

                // The bounds are unclamped and strict, so the sentinel double.MaxValue and values
                // equal to a bound draw no marker.
                if (ShowCurrentValueMarker && MinValue < CurrentValue && CurrentValue < MaxValue)
                {
                    Brush brush = isFalseColorBarShowSeperateNumbers ? new SolidColorBrush(Colors.White) : new SolidColorBrush(Colors.Black);
                    int pos = (int)((CurrentValue - globalMinValueOffsetClamped) / globalMinValue * totalWidth);
                    Point myPoint = new Point(pos, totalHeight - bitmapHeight);
                    LineSegment[] myPointCollection = new LineSegment[] {
                        new LineSegment(new Point(pos - 3, isFalseColorBarShowSeperateNumbers ? totalHeight : totalHeight - valueTextSize - 1), true),
                        new LineSegment(new Point(pos + 3, isFalseColorBarShowSeperateNumbers ? totalHeight : totalHeight - valueTextSize - 1), true)
                    };

                    // In full height, a white triangle points down from the top edge to
                    // mid-height. In the other layouts it rises from the band top to the bottom
                    // edge, or to the number row.
                    if (!isFalseColorBarShowSeperateNumbers && !isFalseColorBarShowHalfHeight)
                    {
                        brush = new SolidColorBrush(Colors.White);
                        myPoint = new Point(pos, (totalHeight - valueTextSize) / 2);
                        myPointCollection = new LineSegment[] {
                            new LineSegment(new Point(pos - 3, totalHeight - bitmapHeight), true),
                            new LineSegment(new Point(pos + 3, totalHeight - bitmapHeight), true)
                        };
                    }

                    PathFigure myPathFigure = new PathFigure(
                        myPoint,
                        myPointCollection,
                        true);

                    PathGeometry ticksMarkerGeometry = new PathGeometry(new PathFigure[] { myPathFigure });
                    drawingContext.DrawGeometry(brush, null, ticksMarkerGeometry);
                }
            }
        }

        /// <summary>
        /// Draws the shadow text at the eight offsets of ±thickness around the origin, then the
        /// real text on top. With a thickness of 1, this gives a one-pixel outline.
        /// </summary>
        private void DrawShadowedText(DrawingContext drawingContext, Point origin, FormattedText fmt, FormattedText shadowFmt, double outlineThickness)
        {
            DrawTextShadow(drawingContext, origin, shadowFmt, -outlineThickness, outlineThickness);
            DrawTextShadow(drawingContext, origin, shadowFmt, -outlineThickness, -outlineThickness);
            DrawTextShadow(drawingContext, origin, shadowFmt, outlineThickness, outlineThickness);
            DrawTextShadow(drawingContext, origin, shadowFmt, outlineThickness, -outlineThickness);
            DrawTextShadow(drawingContext, origin, shadowFmt, 0, outlineThickness);
            DrawTextShadow(drawingContext, origin, shadowFmt, 0, -outlineThickness);
            DrawTextShadow(drawingContext, origin, shadowFmt, outlineThickness, 0);
            DrawTextShadow(drawingContext, origin, shadowFmt, -outlineThickness, 0);

            drawingContext.DrawText(fmt, origin);
        }

        private void DrawTextShadow(DrawingContext drawingContext, Point origin, FormattedText shadowFmt, double xOffset, double yOffset)
        {
            Point shadowOrigin = origin;
            shadowOrigin.X += xOffset;
            shadowOrigin.Y += yOffset;

            drawingContext.DrawText(shadowFmt, shadowOrigin);
        }

        /// <summary>
        /// Returns up to numSteps-2 interior values. The step is rounded to one decimal and the
        /// start is rounded first. For example, (7, -0.5, 0.5) gives a step of 0.2 and about -0.3,
        /// -0.1, 0.1 and 0.3. Fewer than 4 steps returns an empty list.
        /// </summary>
        private List<double> Interval(int numSteps, double vMin, double vMax)
        {
            List<double> res = new List<double>();

            if (numSteps < 4)
                return res;

            double yStep = Math.Round((vMax - vMin) / (float)((numSteps - 2)), 1, MidpointRounding.AwayFromZero);
            double startValue = Math.Round(vMin, 1, MidpointRounding.ToEven);

            startValue += yStep;

            for (int i = 0; i < numSteps - 2; i++)
            {
                // A value is kept only if it lies more than half a step below vMax, which keeps
                // ticks off the upper end.
                if (startValue + yStep / 2.0f < vMax)
                    res.Add(startValue);

                startValue += yStep;
            }

            return res;
        }

        /// <summary>
        /// Same as Interval but without rounding. For example, (10, 0, 8) gives 1 through 7.
        /// </summary>
        private List<double> IntervalWithoutRounding(int numSteps, double vMin, double vMax)
        {
            List<double> res = new List<double>();

            if (numSteps < 4)
                return res;

            double yStep = (vMax - vMin) / (float)((numSteps - 2));
            double startValue = vMin;

            startValue = startValue + yStep;

            for (int i = 0; i < numSteps - 2; i++)
            {
                if (startValue + yStep / 2.0f < vMax)
                    res.Add(startValue);

                startValue += yStep;
            }

            return res;
        }

        /// <summary>
        /// Walks the same bisection as DrawLabels and returns 2 plus the number of entries within
        /// levelMax. The result depends only on levelMax, e.g. 2 gives 9, and a negative levelMax
        /// gives 2.
        /// </summary>
        private int CountSteps(int levelMax, double x0, double range, double vMin, double vMax, int w)
        {
            int iDivStep = 2;

            var queue = new Queue<UnitTextHelper>();

            UnitTextHelper unitText;
            unitText.vMax = vMax;
            unitText.vMin = vMin;
            unitText.level = 0;

            queue.Enqueue(unitText);

            while (queue.Count > 0)
            {
                unitText = queue.Dequeue();
                if (unitText.level <= levelMax)
                {
                    double value = (unitText.vMax + unitText.vMin) * 0.5f;

                    UnitTextHelper leftSideText;
                    leftSideText.vMax = value;
                    leftSideText.vMin = vMin;
                    leftSideText.level = unitText.level + 1;

                    UnitTextHelper rightSideText;
                    rightSideText.vMax = vMax;
                    rightSideText.vMin = value;
                    rightSideText.level = unitText.level + 1;

                    queue.Enqueue(leftSideText);
                    queue.Enqueue(rightSideText);

                    iDivStep++;
                }
            }

            return iDivStep;
        }

        /// <summary>
        /// Assigning any of these font settings rebuilds the image. A size of zero or less
        /// suppresses all label drawing.
        /// </summary>
        public int ValueFontSize
        {
            get { return _ValueFontSize; }
            set
            {
                _ValueFontSize = value;
                UpdateImage();
            }
        }

        public int ValueFontSpacing
        {
            get { return _ValueFontSpacing; }
            set
            {
                _ValueFontSpacing = value;
                UpdateImage();
            }
        }

        public int ValueFontDecimals
        {
            get { return _ValueFontDecimals; }
            set
            {
                _ValueFontDecimals = value;
                UpdateImage();
            }
        }

        /// <summary>
        /// Rebuilds the image if it is missing, stretches it to the actual size, and in crisp mode
        /// draws the labels live at device resolution.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (m_Image is null)
                UpdateImage();

            if (m_Image != null)
                drawingContext.DrawImage(m_Image, new Rect(0, 0, ActualWidth, ActualHeight));

            if (!_IsInDesignMode && ApplicationSettings.FalseColorBarCrispRenderingMode)
                DrawLabels(drawingContext, IsDrawingOutlines);
        }

        /// <summary>
        /// Stores the new size before rebuilding because TotalWidth and TotalHeight read m_Size.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            m_Size = sizeInfo.NewSize;
            UpdateImage();
        }

        /// <summary>
        /// Every range setter rebuilds even if the value is unchanged. Setting Min and Max in
        /// sequence rebuilds twice, and an intermediate Min equal to Max produces no image.
        /// </summary>
        public double MinValue
        {
            get { return _MinValue; }
            set
            {
                _MinValue = value;
                UpdateImage();
            }
        }

        public double MinValueClamped
        {
            get { return _MinValueClamped; }
            set
            {
                _MinValueClamped = value;
                UpdateImage();
            }
        }

        public double MaxValue
        {
            get { return _MaxValue; }
            set
            {
                _MaxValue = value;
                UpdateImage();
            }
        }

        public double MaxValueClamped
        {
            get { return _MaxValueClamped; }
            set
            {
                _MaxValueClamped = value;
                UpdateImage();
            }
        }

        /// <summary>
        /// Rebuilds only when the value actually changes.
        /// </summary>
        public bool Inverted
        {
            get { return _Inverted; }
            set
            {
                if (_Inverted != value)
                {
                    _Inverted = value;
                    UpdateImage();
                }
            }
        }

        /// <summary>
        /// Stores the value and rebuilds the image.
        /// </summary>
        public double Value
        {
            get { return _Value; }
            set
            {
                _Value = value;
                UpdateImage();
            }
        }

        /// <summary>
        /// Ignored unless the current-value marker setting is on at the time of assignment.
        /// </summary>
        public double CurrentValue
        {
            get { return _CurrentValue; }
            set
            {
                if (IsFalseColorBarShowCurrentValueMarker)
                {
                    _CurrentValue = value;
                    UpdateImage();
                }
            }
        }

        /// <summary>
        /// Reads false whenever the setting is off. Assignments made while it is off are discarded.
        /// </summary>
        public bool ShowCurrentValueMarker
        {
            get
            {
                if (!IsFalseColorBarShowCurrentValueMarker)
                    return false;

                return _ShowCurrentValueMarker;
            }
            set
            {
                if (IsFalseColorBarShowCurrentValueMarker)
                {
                    _ShowCurrentValueMarker = value;
                    UpdateImage();
                }
            }
        }

        /// <summary>
        /// The double.MaxValue sentinel fails the range test in DrawLabels, so the marker
        /// disappears.
        /// </summary>
        public void ResetCurrentValue()
        {
            _CurrentValue = double.MaxValue;
            UpdateImage();
        }

        /// <summary>
        /// Setting true detaches the visibility handler and releases any held lock. Setting false
        /// only stores the flag.
        /// </summary>
        public bool IsDistanceToAntagonist
        {
            get { return _IsDistanceToAntagonist; }
            set
            {
                _IsDistanceToAntagonist = value;

                if (value == true)
                {
                    IsVisibleChanged -= FalseColorBar_IsVisibleChanged;

                    if (_DistanceToAntagonistTemporaryDisabledLock != null)
                    {
                        _DistanceToAntagonistTemporaryDisabledLock.Dispose();
                        _DistanceToAntagonistTemporaryDisabledLock = null;
                    }
                }
            }
        }

        /// <summary>
        /// One bisection queue entry: an interval and its depth, used by DrawLabels and CountSteps.
        /// </summary>
        private struct UnitTextHelper
        {
            public double vMax;
            public double vMin;
            public int level;
        }

        /// <summary>
        /// Keeps exactly one lock while the bar is visible and releases it when hidden. The null
        /// checks prevent double creation or double disposal.
        /// </summary>
        private void FalseColorBar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_IsInDesignMode) return;

            if (IsVisible == true && _DistanceToAntagonistTemporaryDisabledLock == null)
            {
                _DistanceToAntagonistTemporaryDisabledLock = new DistanceToAntagonistVisualizationLock(true);
            }
            else if (IsVisible == false && _DistanceToAntagonistTemporaryDisabledLock != null)
            {
                _DistanceToAntagonistTemporaryDisabledLock.Dispose();
                _DistanceToAntagonistTemporaryDisabledLock = null;
            }
        }
    }
}
