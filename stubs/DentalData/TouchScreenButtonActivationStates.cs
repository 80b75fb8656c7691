// Stand-in for the host program's DentalData.TouchScreenButtonActivationStates; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum TouchScreenButtonActivationStates
    {
        Drag,
        On,
        RotationControl
    }
}
