// Stand-in for the host program's DentalBaseDotNet.OBox3CenterAndAxisRepresentation; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public struct OBox3CenterAndAxisRepresentation
    {
    }
}
