// Stand-in for the host program's DentalData.ToothList; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;
namespace DentalData
{
    public class ToothList : List<Tooth>
    {
        // The teeth of first that are also in second.
        public static System.Collections.Generic.List<Tooth> TeethSharedWith(System.Collections.Generic.IEnumerable<Tooth> first, System.Collections.Generic.IEnumerable<Tooth> second)
        {
            var shared = new System.Collections.Generic.List<Tooth>();
            foreach (var tooth in first)
            {
                if (System.Linq.Enumerable.Contains(second, tooth))
                {
                    shared.Add(tooth);
                }
            }
            return shared;
        }
        public static string ToothNumbersForDisplay(System.Collections.Generic.List<Tooth> teeth, bool shortForm) { return string.Join(", ", teeth.ConvertAll(t => t.ToothNumber.ToString())); }
        public ToothList() { }
        public ToothList(IEnumerable<Tooth> teeth) : base(teeth) { }
        public static string ToothNumbersForDisplay(IEnumerable<Tooth> teeth) => string.Join(", ", teeth.Select(t => t.ToothNumber));
        public static string ToothNumbersForFileNames(IEnumerable<Tooth> teeth) => string.Join("_", teeth.Select(t => t.ToothNumber));
        public string ToothNumbersForDisplay(bool sorted) { var numbers = ConvertAll(t => t.ToothNumberForDisplay); if (sorted) numbers.Sort(); return string.Join(", ", numbers); }
    }
}
