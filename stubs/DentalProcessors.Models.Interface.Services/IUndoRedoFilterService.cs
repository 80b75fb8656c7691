// Stand-in for the host program's DentalProcessors.Models.Interface.Services.IUndoRedoFilterService; it declares what DentalHelperLib uses of it.
namespace DentalProcessors.Models.Interface.Services
{
    public interface IUndoRedoFilterService
    {
        bool ShouldBeExcludedInUndoRedo(DentalBaseDotNet.ViewerObject part);
    }
}
