// Stand-in for the host program's DentalData.ToothPartType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ToothPartType
    {
        INVALID,
        Default,
        BarAbutmentWaxupAprioriBottom,
        BridgeAnatomic,
        BridgeWaxup,
        CementingSurface,
        Crown,
        CrownAnatomic,
        CrownWaxup,
        Fullanatomy,
        Gingiva,
        GingivaAnatomic,
        GingivaWaxup,
        Implant,
        Jaw,
        MergePointWitness,
        MergedAnatomic,
        MergedWaxup,
        MockUpToothArea,
        Mockup,
        PonticAnatomic,
        PonticGingivaAnatomic,
        PreManufactured,
        PremanufacturedMerged,
        PremanufacturedRemainingCement,
        ReverseOperation,
        Scan,
        SplitBridge,
    }
}
