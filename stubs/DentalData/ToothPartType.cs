// Stand-in for the host program's DentalData.ToothPartType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ToothPartType
    {
        Implant,

        Abutment,

        Interface,

        Drill,

        DrillHandle,

        TissuePunch,

        ImplantDriver,
    }
}
