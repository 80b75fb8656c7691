// Stand-in for the host program's DentalData.IImplantLibraryEntry; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public interface IImplantLibraryEntry
    {
        bool IsOrContainsEntryWithRequiredParts(ToothPartType type);
    }
}
