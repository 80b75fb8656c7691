// Stand-in for the host program's DentalBaseDotNet.ToothSorter; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ToothSorter
    {
        public static int TOOTH_NUMBER_TO_EXTENDED(int toothNumber) { return toothNumber; }
        public static void SortTeethAlongJaw(System.Collections.Generic.List<DentalData.Tooth> teeth) { }
    }
}
