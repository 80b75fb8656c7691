// Stand-in for the host program's DentalData.Scene; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Scene : DentalBaseDotNet.Viewer
    {
        public class TemporaryHideChildWindows : System.IDisposable
        {
            public TemporaryHideChildWindows(Scene scene) { }
            public void Dispose() { }
        }
        public event DentalBaseDotNet.GetContextMenuStripContentEvent GetContextMenuStripContent;
        public event OnContextMenuImmediatlyBeforeShowEvent OnContextMenuImmediatlyBeforeShow;
        public event OnContextMenuBeforePerformLayoutEvent OnContextMenuBeforePerformLayout;
        public event OnMouseUpObjectEvent OnMouseUpObject;
        public bool VisualizeSelectedDisabled { get; set; }
        public ViewMoveType KeyboardViewMove { get; set; }
        public bool IsUsingD3DInterop { get; set; }
        public bool? IsFreeformingDisallowedGrayOutEnabled { get; set; }
    }
}
