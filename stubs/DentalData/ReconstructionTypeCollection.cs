// Stand-in for the host program's DentalData.ReconstructionTypeCollection; it declares what DentalHelperLib uses of it.
// The host's named sets of reconstruction types; each call hands out a new (empty) collection.
namespace DentalData
{
    public class ReconstructionTypeCollection : System.Collections.Generic.List<ReconstructionType>
    {
        public static ReconstructionTypeCollection PreManufactured => new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection WillNotStayAnatomic => new ReconstructionTypeCollection();
    }
}
