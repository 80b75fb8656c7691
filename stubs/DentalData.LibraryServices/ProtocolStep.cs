// Stand-in for the host program's DentalData.LibraryServices.ProtocolStep; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryServices
{
    public class ProtocolStep
    {
        public bool DrillIdentifierSpecified { get; set; }
    }
}
