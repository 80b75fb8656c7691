// Stand-in for the host program's DentalConfig.MathUtils.BoxObject; it declares what DentalHelperLib uses of it.
namespace DentalConfig.MathUtils
{
    public class BoxObject : DentalBaseDotNet.ViewerObject
    {
        public BoxObject(DentalData.Scene scene) { }
        public DentalBaseDotNet.OBox3 Box { get; set; }
    }
}
