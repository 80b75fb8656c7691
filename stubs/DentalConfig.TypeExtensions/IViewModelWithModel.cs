// Stand-in for the host program's DentalConfig.TypeExtensions.IViewModelWithModel; it declares what DentalHelperLib uses of it.
namespace DentalConfig.TypeExtensions
{
    public interface IViewModelWithModel
    {
    }
}
