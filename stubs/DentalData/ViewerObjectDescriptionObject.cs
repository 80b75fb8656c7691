// Stand-in for the host program's DentalData.ViewerObjectDescriptionObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ViewerObjectDescriptionObject : DentalBaseDotNet.TextObject
    {
    }
}
