// Stand-in for the host program's DentalData.ImplantPlanning.IImplantInformation; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public interface IImplantInformation
    {
        int ToothNumber { get; }
        DentalBaseDotNet.Vec3 ImplantCenter { get; }
        int QuadrantCoefficient { get; }
    }
}
