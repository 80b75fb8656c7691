using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
    /// <summary>
    /// A Grid for the drill-protocol tables that draws its own grid lines (between the rows, the
    /// columns or both) in a chosen brush and thickness, which the printed report shows.
    /// </summary>
    public class CustomGridForSurgicalProtocol : Grid
    {
        public enum GridLinesVisiblityTypeEnum
        {
            Both,
            Horizontal,
            Vertical
        }

        public bool ShowCustomGridLines { get; set; }

        public Brush GridLineBrush { get; set; } = Brushes.Black;

        public double GridLineThickness { get; set; } = 1.0;

        public GridLinesVisiblityTypeEnum GridLinesVisibilityType { get; set; } = GridLinesVisiblityTypeEnum.Both;

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (!ShowCustomGridLines || GridLineBrush == null)
                return;

            var pen = new Pen(GridLineBrush, GridLineThickness);
            // Lines go between the cells only, so the outer border is left to the parent.
            if (GridLinesVisibilityType != GridLinesVisiblityTypeEnum.Horizontal)
            {
                for (int i = 1; i < ColumnDefinitions.Count; i++)
                {
                    double x = ColumnDefinitions[i].Offset;
                    dc.DrawLine(pen, new Point(x, 0), new Point(x, ActualHeight));
                }
            }
            if (GridLinesVisibilityType != GridLinesVisiblityTypeEnum.Vertical)
            {
                for (int i = 1; i < RowDefinitions.Count; i++)
                {
                    double y = RowDefinitions[i].Offset;
                    dc.DrawLine(pen, new Point(0, y), new Point(ActualWidth, y));
                }
            }
        }
    }
}
