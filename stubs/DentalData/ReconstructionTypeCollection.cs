// Stand-in for the host program's DentalData.ReconstructionTypeCollection; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    // A set of reconstruction types; the host's named sets are settable, empty until a caller fills them.
    public class ReconstructionTypeCollection : System.Collections.Generic.List<ReconstructionType>
    {
        public ReconstructionTypeCollection() { }
        public ReconstructionTypeCollection(params ReconstructionType[] types) : base(types) { }
        public ReconstructionTypeCollection(IEnumerable<ReconstructionType> types) : base(types) { }
        /// <summary>
        /// Each Join returns a new collection with duplicates removed and leaves this one
        /// unchanged.
        /// </summary>
        public ReconstructionTypeCollection Join(ReconstructionType t) => new ReconstructionTypeCollection(this.Concat(new[] { t }).Distinct());
        public ReconstructionTypeCollection Join(IEnumerable<ReconstructionType> t) => new ReconstructionTypeCollection(this.Concat(t).Distinct());
        public static ReconstructionTypeCollection Bars { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection HealthyToothOrPreviouslyReconstructedTooth { get; set; } = new ReconstructionTypeCollection();
        // The host's reconstruction-type groups: empty until a caller fills them.
        public static ReconstructionTypeCollection Inlays { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection None { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection Pontics { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection TeethWithReconstructions { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection TeethWithoutReconstruction { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection Waxups { get; set; } = new ReconstructionTypeCollection();
        /// <summary>
        /// All alone starts filled, with every ReconstructionType value.
        /// </summary>
        public static ReconstructionTypeCollection All { get; set; } = new ReconstructionTypeCollection((ReconstructionType[])System.Enum.GetValues(typeof(ReconstructionType)));
        public static ReconstructionTypeCollection BiteSplints { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection PreparationMarginReconstructionTypesWhenImplantTypeIsNone { get; set; } = new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection TeethMissingOrWithoutReconstruction { get; set; } = new ReconstructionTypeCollection();
        /// <summary>
        /// These two build a fresh empty collection on every read, so items added to one are lost.
        /// </summary>
        public static ReconstructionTypeCollection PreManufactured => new ReconstructionTypeCollection();
        public static ReconstructionTypeCollection WillNotStayAnatomic => new ReconstructionTypeCollection();
    }
}
