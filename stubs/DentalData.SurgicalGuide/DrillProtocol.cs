// Stand-in for the host program's DentalData.SurgicalGuide.DrillProtocol; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData.SurgicalGuide
{
    public class DrillProtocol
    {
        public bool IsSigned { get; set; }
        // Loading the protocol is engine work; the tooth is kept so that RemoveFromTooth finds it.
        private DentalData.Tooth _tooth;
        public void LoadToTooth(DentalData.Tooth tooth) { _tooth = tooth; }
        public void RemoveFromTooth()
        {
            if (_tooth?.SurgicalGuideConfiguration?.DrillProtocol == this)
                _tooth.SurgicalGuideConfiguration.DrillProtocol = null;
            _tooth = null;
        }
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
