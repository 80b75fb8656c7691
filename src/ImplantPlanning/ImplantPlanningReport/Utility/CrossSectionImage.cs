/*
 * Holds one cross-section picture for the report, with its distance from the centre and its frame
 * brush. The stored System.Drawing image is converted to a WPF bitmap on each read of Image.
 */
using DentalConfig;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility
{
    public class CrossSectionImage
    {
        private Image _image;
        public CrossSectionImage(Image image, double distanceFromCenter, Brush frameColor)
        {
            _image = image;
            DistanceFromCenter = distanceFromCenter;
            FrameColor = frameColor;
        }
        public BitmapImage Image
        {
            get
            {
                // The conversion runs on every read; nothing is cached in this class.
                return ImageHelper.ConvertToWpfImage(_image);
            }
        }
        public string Caption
        {
            get
            {
                // Formats to at most two decimals in the current culture. For example, 2.5 gives
                // "2.5 mm", 3 gives "3 mm" and 1.234 gives "1.23 mm".
                return DistanceFromCenter.ToString("0.##") + " mm";
            }
        }

        public double DistanceFromCenter
        {
            get;
            set;
        }

        public Brush FrameColor
        {
            get;
            set;
        }
    }
}
