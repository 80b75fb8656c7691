// Stand-in for the host program's DentalData.Config.VirtualGingivaConnectToNextBridgeMode; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public partial class Config
    {
        public enum VirtualGingivaConnectToNextBridgeMode
        {
            ConnectToParallelJoin,
            ConnectToPrimaryJoin,
            ConnectToScrewJoin,
            ConnectToSecondaryJoin,
            ConnectToStarJoin,
            ConnectToStarScrewJoin,
            ConnectToStarSecondaryJoin,
            DoNotConnect,
            DoNotConnectToNext,
            DoNotConnectToPrevious,
            VirtualTreatmentPlanningGingiva
        }
    }
}
