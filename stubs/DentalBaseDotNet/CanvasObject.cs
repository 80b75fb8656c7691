// Stand-in for the host program's DentalBaseDotNet.CanvasObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class CanvasObject : ViewerObject
    {
        public CanvasObject() { }
        public CanvasObject(DentalData.Scene scene) { Viewer = scene; }
        public System.Collections.Generic.List<System.Tuple<Vec3, Vec3, System.Drawing.Color>> Lines { get; } = new System.Collections.Generic.List<System.Tuple<Vec3, Vec3, System.Drawing.Color>>();
        public void AddLine(Vec3 from, Vec3 to, System.Drawing.Color color) { Lines.Add(System.Tuple.Create(from, to, color)); }
        public bool Visible { get; set; }
    }
}
