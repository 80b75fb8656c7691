// Stand-in for the host program's DentalData.LibraryServices.ProtocolStep; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryServices
{
    public class ProtocolStep
    {
        public string DrillIdentifier { get; set; }

        public bool DrillIdentifierSpecified { get; set; }

        public string DrillHandleIdentifier { get; set; }

        public bool DrillHandleIdentifierSpecified { get; set; }

        public string TissuePunchIdentifier { get; set; }

        public bool TissuePunchIdentifierSpecified { get; set; }

        public string ImplantDriverIdentifier { get; set; }

        public bool ImplantDriverIdentifierSpecified { get; set; }
        public uint StepPlaceInChronology { get; set; }
        public string Comment { get; set; }
        public System.Collections.Generic.List<DentalData.SurgicalGuide.ISurgicalKitComponent> Parts { get; set; } = new System.Collections.Generic.List<DentalData.SurgicalGuide.ISurgicalKitComponent>();
    }
}
