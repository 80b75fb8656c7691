// Stand-in for the host program's DentalHelper.Lib.ExoSceneModelController; it declares what DentalHelperLib uses of it.
namespace DentalHelper.Lib
{
    public class ExoSceneModelController
    {
    }
}
