// Stand-in for the host program's DentalData.SurgicalGuideLayerInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SurgicalGuideLayerInformation
    {
        public bool? IsBaseLayer { get; set; }
        public JawType JawType { get; set; }
        public ToothPart MergedSurgicalGuide { get; set; }
    }
}
