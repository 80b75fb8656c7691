// Stand-in for the host program's DentalData.LibrarySignatureType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum LibrarySignatureType
    {
        Implant,
        InfoFile,
        Instrument,
        SurgicalGuideLibrarySignature
    }
}
