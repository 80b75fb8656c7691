// Stand-in for the host program's DentalConfig.IUndoRedo; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public interface IUndoRedo
    {
        bool Undo();
        bool Redo();
    }
}
