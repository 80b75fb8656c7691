// Stand-in for the host program's signature of a library entry's info file (ImplantLibraryEntry.RequiredInfoSignature); it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class LibraryInfoSignature
    {
        public string Signature { get; set; }
    }
}
