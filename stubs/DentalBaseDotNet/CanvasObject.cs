// Stand-in for the host program's DentalBaseDotNet.CanvasObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// Records lines and balls in lists without drawing them; the thickness argument is dropped,
    /// and the scene constructor stores the scene as its Viewer.
    /// </summary>
    public class CanvasObject : ViewerObject
    {
        public bool Visible { get; set; }
        public System.Collections.Generic.List<System.Tuple<Vec3, Vec3, System.Drawing.Color>> Lines { get; } = new System.Collections.Generic.List<System.Tuple<Vec3, Vec3, System.Drawing.Color>>();
        public void AddLine(Vec3 from, Vec3 to, System.Drawing.Color color) { Lines.Add(System.Tuple.Create(from, to, color)); }
        public void AddLine(Vec3 from, Vec3 to, System.Drawing.Color color, float thickness) { AddLine(from, to, color); }
        public void Clear() { Lines.Clear(); }
        public int Tag { get; set; }
        public void SetTag(int tag) { Tag = tag; }
        public void SetTag(DentalConfig.ImplantPlanningLayers tag) { Tag = (int)tag; }
        // Drawn elements carry no tag here, so clearing by tag clears all lines.
        public void ClearAllWithTag(int tag) { Lines.Clear(); }
        public void ClearAllWithTag(DentalConfig.ImplantPlanningLayers tag) { Lines.Clear(); }
        public bool OpacityIsFixedForUsers { get; set; }
        public bool DrawZTop { get; set; }
        public void SetDrawZTop(bool drawZTop) { DrawZTop = drawZTop; }
        public CanvasObject() { }
        public CanvasObject(Viewer viewer) { Viewer = viewer; }
        public System.Collections.Generic.List<System.Tuple<Vec3, float, System.Drawing.Color>> Balls { get; } = new System.Collections.Generic.List<System.Tuple<Vec3, float, System.Drawing.Color>>();
        public void AddBall(Vec3 center, float radius, System.Drawing.Color color) { Balls.Add(System.Tuple.Create(center, radius, color)); }
        public CanvasObject(DentalData.Scene scene) { Viewer = scene; }
    }
}
