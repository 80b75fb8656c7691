// Stand-in for the host program's DentalData.ToothPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPart : DentalBaseDotNet.ViewerObject
    {
        public System.Collections.Generic.List<Tooth> Teeth { get; set; } = new System.Collections.Generic.List<Tooth>();
    }
}
