// Stand-in for the host program's DentalHelper.Lib.ExoPermissions.IPermissionsController; it declares what DentalHelperLib uses of it.
namespace DentalHelper.Lib.ExoPermissions
{
    public interface IPermissionsController
    {
    }
}
