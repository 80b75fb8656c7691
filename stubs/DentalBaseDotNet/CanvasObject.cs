// Stand-in for the host program's DentalBaseDotNet.CanvasObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class CanvasObject : ViewerObject
    {
        public bool Visible { get; set; }
    }
}
