/*
 * Holds an image name, given to the constructor and exposed as a settable property.
 */
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows;
using System.Drawing.Imaging;
using DentalConfig.Utils;


namespace DentalHelperLib
{
    public class ClipboardImageInfo
    {
        public string imageName { get; set; }

        public ClipboardImageInfo(string imgName)
        {
            imageName = imgName;
        }
    }
}
