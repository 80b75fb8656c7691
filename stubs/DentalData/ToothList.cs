// Stand-in for the host program's DentalData.ToothList; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;
namespace DentalData
{
    public class ToothList : System.Collections.Generic.List<Tooth>
    {
        public static string ToothNumbersForDisplay(System.Collections.Generic.List<Tooth> teeth, bool shortForm) { return string.Join(", ", teeth.ConvertAll(t => t.ToothNumber.ToString())); }
        public ToothList()
        {
        }
        public ToothList(IEnumerable<Tooth> teeth) : base(teeth) { }
        public static string ToothNumbersForDisplay(IEnumerable<Tooth> teeth) => string.Join(", ", teeth.Select(t => t.ToothNumber));
        public static string ToothNumbersForFileNames(IEnumerable<Tooth> teeth) => string.Join("_", teeth.Select(t => t.ToothNumber));
        public string ToothNumbersForDisplay(bool sorted) { var numbers = ConvertAll(t => t.ToothNumberForDisplay); if (sorted) numbers.Sort(); return string.Join(", ", numbers); }
        public bool AreEqual(ToothList other)
        {
            return other != null && Count == other.Count && TrueForAll(other.Contains);
        }
        public ToothList TeethSharedWith(ToothList other)
        {
            return new ToothList(FindAll(other.Contains));
        }
        /// <summary>Sorts by position along the arch (FDI: quadrants 1 and 4 from the back to the midline, then 2 and 3 outwards).</summary>
        public void SortTeethAlongJaw()
        {
            Sort((a, b) => AlongJaw(a.ToothNumber).CompareTo(AlongJaw(b.ToothNumber)));
        }
        private static int AlongJaw(int toothNumber)
        {
            int q = toothNumber / 10, p = toothNumber % 10;
            return q == 1 || q == 4 || q == 5 || q == 8 ? -p : p;
        }
        /// <summary>The tooth numbers joined by underscores.</summary>
        public string ToothNumbersForFileNames(bool sorted)
        {
            var numbers = ConvertAll(t => t.ToothNumber);
            if (sorted)
            {
                numbers.Sort();
            }
            return string.Join("_", numbers);
        }
    }
}
