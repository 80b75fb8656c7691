// Stand-in for the host program's DentalData.MovementRegisterInfo; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MovementRegisterInfo
    {
    }
}
