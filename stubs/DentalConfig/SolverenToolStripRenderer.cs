// Stand-in for the host program's DentalConfig.SolverenToolStripRenderer; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class SolverenToolStripRenderer
    {
    }
}
