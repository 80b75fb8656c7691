// Stand-in for the host program's DentalData.ToothPartTypeCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class ToothPartTypeCollection : System.Collections.Generic.IEnumerable<ToothPartType>
    {
        private readonly System.Collections.Generic.List<ToothPartType> _types = new System.Collections.Generic.List<ToothPartType>();
        public ToothPartTypeCollection() { }
        public ToothPartTypeCollection(params ToothPartType[] types) { _types.AddRange(types); }
        public ToothPartTypeCollection(System.Collections.Generic.IEnumerable<ToothPartType> types) { _types.AddRange(types); }
        public bool Contains(ToothPartType type) { return _types.Contains(type); }
        public System.Collections.Generic.IEnumerator<ToothPartType> GetEnumerator() { return _types.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
        // The host's named groups of part types; here they are settings a caller sets (empty by default).
        public static ToothPartTypeCollection ImplantDecorators { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection PartsCreatedFromLibraryModelWithoutReducedLibraryModelFirst { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ScanData { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ScanDataOfJaw { get; set; } = new ToothPartTypeCollection();
    }
}
