// Stand-in for the host program's DentalData.ViewerObjectDescriptionObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ViewerObjectDescriptionObject : DentalBaseDotNet.TextObject
    {
        public ViewerObjectDescriptionObject() { }
        public ViewerObjectDescriptionObject(Scene scene, DentalBaseDotNet.ViewerObject describedObject, string text, string textForDisplay, DentalBaseDotNet.Vec3 position) { Text = text; }
    }
}
