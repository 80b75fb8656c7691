// Stand-in for the host program's DentalData.JawMovementFileFormats.AD.JawMovementPath; it declares what DentalHelperLib uses of it.
namespace DentalData.JawMovementFileFormats.AD
{
    public class JawMovementPath
    {
    }
}
