// Stand-in for the host program's DentalConfig.ViewerObjectMouseColliders; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ViewerObjectMouseColliders
    {
        public DentalBaseDotNet.MouseColliderState? DicomObjectMouseCollider { get; set; }
        public DentalBaseDotNet.MouseColliderState? DicomRegistrationMeshMouseCollider { get; set; }
    }
}
