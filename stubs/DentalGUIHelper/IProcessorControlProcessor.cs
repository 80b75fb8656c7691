// Stand-in for the host program's DentalGUIHelper.IProcessorControlProcessor; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public interface IProcessorControlProcessor
    {
        object GetProcessor();
    }
}
