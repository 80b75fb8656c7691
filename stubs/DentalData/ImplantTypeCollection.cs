// Stand-in for the host program's DentalData.ImplantTypeCollection; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
namespace DentalData
{
    public class ImplantTypeCollection : System.Collections.Generic.List<ImplantType>
    {
        public ImplantTypeCollection(params ImplantType[] types) : base(types) { }
        public static ImplantTypeCollection ImplantPlanningTypesToBeSet { get; set; } = new ImplantTypeCollection();
    }
}
