// Stand-in for the host program's DentalData.ToothList; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothList
    {
        public static string ToothNumbersForDisplay(System.Collections.Generic.List<Tooth> teeth, bool shortForm) { return string.Join(", ", teeth.ConvertAll(t => t.ToothNumber.ToString())); }
    }
}
