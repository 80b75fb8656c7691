// Stand-in for the host program's DentalData.PrinterPresetXML.MaterialPreset; it declares what DentalHelperLib uses of it.
namespace DentalData.PrinterPresetXML
{
    public class MaterialPreset
    {
        public string Name { get; set; }
        public object Clone() { return MemberwiseClone(); }
    }
}
