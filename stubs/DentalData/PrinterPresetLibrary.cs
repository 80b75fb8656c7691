// Stand-in for the host program's DentalData.PrinterPresetLibrary; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class PrinterPresetLibrary
    {
        // The printer and material presets: what a caller sets is handed back.
        public static PrinterPresetLibrary SingleInstance { get; set; } = new PrinterPresetLibrary();
        public System.Collections.Generic.List<PrinterPresetXML.PrinterPreset> ActivePrinterPresets { get; set; } = new System.Collections.Generic.List<PrinterPresetXML.PrinterPreset>();
        public PrinterPresetXML.PrinterPreset SelectedPrinterPreset { get; set; }
        public PrinterPresetXML.MaterialPreset SelectedMaterialPreset { get; set; }
        public PrinterPresetXML.MaterialPreset ActiveMaterialPreset { get; set; }
        public void UpdatePresetsAndSetActivePreset(PrinterPresetXML.PrinterPreset printerPreset, PrinterPresetXML.MaterialPreset materialPreset)
        {
            SelectedPrinterPreset = printerPreset;
            SelectedMaterialPreset = materialPreset;
            ActiveMaterialPreset = materialPreset;
        }
    }
}
