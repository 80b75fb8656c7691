// Stand-in for the host program's DentalProcessors.Models.Interface.Services.IUndoRedoControlInformationDotNet; it declares what DentalHelperLib uses of it.
namespace DentalProcessors.Models.Interface.Services
{
    public interface IUndoRedoControlInformationDotNet
    {
    }
}
