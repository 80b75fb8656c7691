// Stand-in for the host program's DentalData.ToothList; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;
namespace DentalData
{
    public class ToothList : List<Tooth>
    {
        public static string ToothNumbersForDisplay(System.Collections.Generic.List<Tooth> teeth, bool shortForm) { return string.Join(", ", teeth.ConvertAll(t => t.ToothNumber.ToString())); }
        public ToothList() { }
        public ToothList(IEnumerable<Tooth> teeth) : base(teeth) { }
        public static string ToothNumbersForDisplay(IEnumerable<Tooth> teeth) => string.Join(", ", teeth.Select(t => t.ToothNumber));
        public static string ToothNumbersForFileNames(IEnumerable<Tooth> teeth) => string.Join("_", teeth.Select(t => t.ToothNumber));
        public string ToothNumbersForDisplay(bool sorted) { var numbers = ConvertAll(t => t.ToothNumberForDisplay); if (sorted) numbers.Sort(); return string.Join(", ", numbers); }
    }
}
