// Stand-in for the host program's DentalData.ToothList; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothList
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
    }
}
