// Stand-in for the host program's DentalData.ReconstructionType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ReconstructionType
    {
        FrameworkWithFacing,
        None,
        AbutmentTelescopeCrown,
        Bar,
        BarInConstruction,
        BarMountingBlock,
        BarSegment,
        BarTelescope,
        Explicit_Crown_HR,
        Implant_Scanbody_OLD,
        Inlay,
        MKUP_DENTURE,
        MOD_DENTURE_WITHOUT_ABUTMENTS,
        MOD_DENTURE_WITHOUT_ABUTMENTS_INCOMING,
        MOD_IMPLANT_IN_PARTIAL_FRAMEWORK,
        Missing,
        MockupToothGingiva,
        OffsetCoping,
        Onlay,
        PartialFrameworkJaw,
        Pontic_Empty,
        ToothAnatomicPontic,
        ToothCrown,
        ToothFull,
        ToothInlay,
        ToothPartialCrown,
        ToothPartialCrownAndImplantCrown,
        ToothPontic,
        UNASSIGNED,
        WaxupTemporaryCrown,
        invalid,
    }
}
