// Stand-in for the host program's DentalBaseDotNet.ToothSorter; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ToothSorter
    {
        public static void SortTeethAlongJaw(System.Collections.Generic.List<DentalData.Tooth> teeth)
        {
            teeth.Sort((a, b) => a.ToothNumber.CompareTo(b.ToothNumber));
        }
    }
}
