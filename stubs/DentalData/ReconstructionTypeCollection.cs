// Stand-in for the host program's DentalData.ReconstructionTypeCollection; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class ReconstructionTypeCollection : System.Collections.Generic.HashSet<ReconstructionType>
    {
        public ReconstructionTypeCollection(params ReconstructionType[] types) : base(types) { }
        public static ReconstructionTypeCollection PreparationMarginReconstructionTypesWhenImplantTypeIsNone { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection TeethMissingOrWithoutReconstruction { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection TeethWithReconstructions { get; set; } = new ReconstructionTypeCollection();
    }
}
