// Stand-in for the host program's DentalData.ToothPartType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ToothPartType
    {
        BaseGingiva,
        BaseLowerJaw,
        BaseUpperJaw,
        Gingiva,
        GingivaDividerLeft,
        GingivaDividerRight,
        MarkerToothSelectedOverlay,
        NailOrCoating,
        Implant,

        Abutment,

        Interface,

        Drill,

        DrillHandle,

        TissuePunch,

        ImplantDriver,
    }
}
