// Stand-in for the host program's DentalProcessors.Models.Interface.Services.ISetProcessorInfoService; it declares what DentalHelperLib uses of it.
namespace DentalProcessors.Models.Interface.Services
{
    public interface ISetProcessorInfoService
    {
        void ApplyProcessorInfo(DentalProcessors.Models.Interface.IIProcessor processor, string configFileName, int? overrideHighPriorityWithThis = null);
        void ApplyProcessorInfo(DentalProcessors.Models.Interface.IIProcessor processor, object info, int? overrideHighPriorityWithThis = null);
    }
}
