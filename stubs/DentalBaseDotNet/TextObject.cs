// Stand-in for the host program's DentalBaseDotNet.TextObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class TextObject : ViewerObject
    {
        public string Text { get; set; }
        public bool Visible { get; set; }
        public TextObject() { }

        public TextObject(Viewer viewer, string text, double fontSize) : base(viewer)
        {
            Text = text;
            FontSize = fontSize;
        }
        public double FontSize { get; set; }
        public float ColorShininess { get; set; }
        public bool DrawInOverlay { get; set; }
        public double VerticalAlignment { get; set; }
        public double HorizontalAlignment { get; set; }
    }
}
