// Stand-in for the host program's DentalData.ReconstructionTypeCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class ReconstructionTypeCollection : System.Collections.Generic.IEnumerable<ReconstructionType>
    {
        private readonly System.Collections.Generic.List<ReconstructionType> _types = new System.Collections.Generic.List<ReconstructionType>();
        public ReconstructionTypeCollection() { }
        public ReconstructionTypeCollection(params ReconstructionType[] types) { _types.AddRange(types); }
        public bool Contains(ReconstructionType type) { return _types.Contains(type); }
        public ReconstructionTypeCollection Join(ReconstructionTypeCollection other)
        {
            var joined = new ReconstructionTypeCollection(_types.ToArray());
            joined._types.AddRange(other._types);
            return joined;
        }
        public System.Collections.Generic.IEnumerator<ReconstructionType> GetEnumerator() { return _types.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
        // The host's named group; here a setting a caller sets (empty by default).
        public static ReconstructionTypeCollection TeethWithoutReconstruction { get; set; } = new ReconstructionTypeCollection();
    }
}
