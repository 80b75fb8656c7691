// Stand-in for the host program's DentalBaseDotNet.ToothSorter; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ToothSorter
    {
        public static int TOOTH_NUMBER_TO_EXTENDED(int toothNumber) { return DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(toothNumber); }
        // Sorts along the arch (18..11, 21..28 and 38..31, 41..48); lists of teeth by their first tooth.
        public static void SortTeethAlongJaw(System.Collections.Generic.List<DentalData.Tooth> teeth) { teeth.Sort(SortTeethAlongJawCompare); }
        public static void SortTeethAlongJaw(DentalData.ToothList teeth) { teeth.Sort((a, b) => DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(a.ToothNumber).CompareTo(DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(b.ToothNumber))); }
        public static void SortTeethAlongJaw(System.Collections.Generic.List<DentalData.ToothList> lists) { lists.Sort((a, b) => (a.Count == 0 ? 0 : DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(a[0].ToothNumber)).CompareTo(b.Count == 0 ? 0 : DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(b[0].ToothNumber))); }
        public static void SortTeethAlongJaw(System.Collections.Generic.List<DentalData.ToothPart> parts) { parts.Sort((a, b) => (a.Tooth == null ? 0 : DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(a.Tooth.ToothNumber)).CompareTo(b.Tooth == null ? 0 : DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(b.Tooth.ToothNumber))); }
        // Order along the arch, as SortTeethAlongJaw sorts.
        public static int SortTeethAlongJawCompare(DentalData.Tooth x, DentalData.Tooth y) { return DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(x.ToothNumber).CompareTo(DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(y.ToothNumber)); }
    }
}
