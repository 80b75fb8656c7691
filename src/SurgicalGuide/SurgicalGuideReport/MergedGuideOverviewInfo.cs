/*
 * Report entry for one merged guide, with a caption, the guide part, a sort order and a drawing
 * image that Image converts to a WPF bitmap on every read.
 */
using System.Drawing;
using System.Windows.Media.Imaging;
using DentalConfig;
using DentalData;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
  public class MergedGuideOverviewInfo
  {
    public Image DrawingImage { get; set; }
    public BitmapImage Image
    {
      get
      {
        return ImageHelper.ConvertToWpfImage(DrawingImage);
      }
    }

    public string Caption { get; set; }
    public ToothPart MergedGuide { get; set; }
    public int Order { get; set; }
  }
}
