// Stand-in for the host program's DentalData.ToothList; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class ToothList : System.Collections.Generic.List<Tooth>
    {
        public string ToothNumbersForDisplay(bool sorted) { var numbers = ConvertAll(t => t.ToothNumberForDisplay); if (sorted) numbers.Sort(); return string.Join(", ", numbers); }
        public static string ToothNumbersForDisplay(System.Collections.Generic.List<Tooth> teeth, bool shortForm) { return string.Join(", ", teeth.ConvertAll(t => t.ToothNumber.ToString())); }
    }
}
