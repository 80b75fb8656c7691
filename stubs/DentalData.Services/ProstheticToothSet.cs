// Stand-in for the host program's DentalData.Services.ProstheticToothSet; it declares what DentalHelperLib uses of it.
namespace DentalData.Services
{
    public class ProstheticToothSet
    {
        // Tooth-set choice of the host: plain stand-in, no choice known.
        public static bool? UseDuplicateDentureToothWorkflow(DentalData.Tooth tooth) { return null; }
    }
}
