// Stand-in for the host program's DentalConfig.ViewModels.IViewModel; it declares what DentalHelperLib uses of it.
namespace DentalConfig.ViewModels
{
    public interface IViewModel
    {
    }
}
