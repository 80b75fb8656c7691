// Stand-in for the host program's DentalData.PrinterPresetXML.PrinterPreset; it declares what DentalHelperLib uses of it.
namespace DentalData.PrinterPresetXML
{
    public class PrinterPreset
    {
        public string Name { get; set; }
        public System.Collections.Generic.List<MaterialPreset> MaterialParameterPresets { get; set; } = new System.Collections.Generic.List<MaterialPreset>();
    }
}
