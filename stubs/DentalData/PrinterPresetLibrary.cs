// Stand-in for the host program's DentalData.PrinterPresetLibrary; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PrinterPresetLibrary
    {
    }
}
