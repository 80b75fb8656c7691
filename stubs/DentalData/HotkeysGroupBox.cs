// Stand-in for the host program's DentalData.HotkeysGroupBox; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class HotkeysGroupBox
    {
    }
}
