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
        public static ToothList FromToothParts(System.Collections.Generic.List<ToothPart> parts)
        {
            var teeth = new ToothList();
            foreach (var p in parts)
                foreach (var t in p.Teeth)
                    if (!teeth.Contains(t))
                        teeth.Add(t);
            return teeth;
        }
        /// <summary>The stand-in knows no neighbour relation: the teeth themselves.</summary>
        public static ToothList FromTeethAndNeighbors(System.Collections.Generic.List<Tooth> teeth, bool onlySameJaw)
        {
            return new ToothList(teeth);
        }
        public static ToothList FromToothPartsAndNeighbors(System.Collections.Generic.List<ToothPart> parts)
        {
            return FromTeethAndNeighbors(FromToothParts(parts), false);
        }
        public static string ToothNumbersForFileNames(System.Collections.Generic.IEnumerable<Tooth> teeth, bool withPrefix)
        {
            return (withPrefix ? "t" : "") + ToothNumbersForFileNames(teeth);
        }
        public static bool AreEqual(System.Collections.Generic.List<Tooth> a, System.Collections.Generic.List<Tooth> b)
        {
            if (a == null || b == null)
                return a == b;
            return a.Count == b.Count && a.TrueForAll(b.Contains);
        }
        public static System.Collections.Generic.List<Tooth> TeethSharedWith(System.Collections.Generic.List<Tooth> a, System.Collections.Generic.List<Tooth> b)
        {
            return a.FindAll(b.Contains);
        }
        public string ToothNumbersForDisplay(bool sorted) { var numbers = ConvertAll(t => t.ToothNumberForDisplay); if (sorted) numbers.Sort(); return string.Join(", ", numbers); }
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
    }
}
