// Stand-in for the host program's DentalData.Config.AntagonistType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public partial class Config
    {
        public enum AntagonistType
        {
            DigitizerOnDigitizerBlanarcharBohnenkampResinPlateRegistrationWithoutColorsSimulated
        }
    }
}
