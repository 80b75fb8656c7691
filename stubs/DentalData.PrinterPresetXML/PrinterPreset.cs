// Stand-in for the host program's DentalData.PrinterPresetXML.PrinterPreset; it declares what DentalHelperLib uses of it.
namespace DentalData.PrinterPresetXML
{
    public class PrinterPreset
    {
    }
}
