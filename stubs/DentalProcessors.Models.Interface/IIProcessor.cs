// Stand-in for the host program's DentalProcessors.Models.Interface.IIProcessor; it declares what DentalHelperLib uses of it.
namespace DentalProcessors.Models.Interface
{
    public interface IIProcessor
    {
        bool SetJawNeedSaveSceneFlagAfterAccept { get; set; }
        string ToNormalizedProcessorTypeString();
        System.Collections.Generic.List<DentalData.Tooth> ApplicableTeeth { get; }
        DentalData.ConstructionParam DerivedProcessorConstructionParamName(DentalData.ConstructionParam param);
        DentalData.ConstructionParamCollection GetModifiedConstructionParameters();
    }
}
