// Stand-in for the host program's DentalData.SurgicalGuide.DrillProtocol; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData.SurgicalGuide
{
    public class DrillProtocol
    {
        public bool IsSigned { get; set; }
        public void LoadToTooth(DentalData.Tooth tooth) { }
        public void RemoveFromTooth() { }
        public object CloneDeep() => MemberwiseClone();
        public DentalData.LibraryServices.ProtocolStep CurrentProtocolStep { get; set; }
        public List<DentalData.LibraryServices.ProtocolStep> ProtocolSteps { get; set; } = new List<DentalData.LibraryServices.ProtocolStep>();
        public string DisplayInformationDescriptorForSelected { get; set; }
        public string DisplayInformationDescriptorForSelectedWithoutKeywords { get; set; }
        public Kit Kit { get; set; }
        public string Supplier { get; set; }
        public DentalData.LibraryServices.ProtocolStep LastDrillingStep { get; set; }
        public IEnumerable<string> TagList { get; set; }
    }
}
