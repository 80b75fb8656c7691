// Stand-in for the host program's DentalBaseDotNet.Animation.ValueType; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet.Animation
{
    public enum ValueType
    {
        Matrix
    }
}
