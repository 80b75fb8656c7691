// Stand-in for the host program's DentalData.ImplantPlanning.ImplantLibraryType; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public enum ImplantLibraryType
    {
        ALL,
        Implant,
        Manufactured,
        Premanufactured,
        Prosthetics,
        Surgery
    }
}
