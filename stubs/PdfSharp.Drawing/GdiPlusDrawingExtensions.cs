// Stand-in for the PDFsharp GDI+ build's members that the Core build of PDFsharp 6.2.4 lacks (XImage.FromGdiPlusImage,
// XGraphics.DrawImage with a System.Drawing rectangle, XFontStyle.Regular); each hands on to the Core build.
namespace PdfSharp.Drawing
{
    public static class GdiPlusDrawingExtensions
    {
        extension(XImage)
        {
            /// <summary>
            /// The image as an XImage: a JPEG keeps its encoded data, any other image is passed as PNG.
            /// </summary>
            public static XImage FromGdiPlusImage(System.Drawing.Image image)
            {
                var stream = new System.IO.MemoryStream();
                var format = image.RawFormat.Guid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid
                    ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png;
                image.Save(stream, format);
                stream.Position = 0;
                return XImage.FromStream(stream);
            }
        }

        extension(XFontStyle)
        {
            public static XFontStyleEx Regular => XFontStyleEx.Regular;
        }

        public static void DrawImage(this XGraphics gfx, XImage image, System.Drawing.RectangleF rect)
        {
            gfx.DrawImage(image, new XRect(rect.X, rect.Y, rect.Width, rect.Height));
        }
    }
}
