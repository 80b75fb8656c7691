// Stand-in for the host program's EnumerableExtensions.PrinterPresetXML; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public class PrinterPresetXML
    {
        public class MaterialPreset { }
    }
}
