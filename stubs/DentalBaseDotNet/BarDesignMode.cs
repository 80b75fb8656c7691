// Stand-in for the host program's DentalBaseDotNet.BarDesignMode; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public enum BarDesignMode
    {
        AlwaysCreateForStlExport,
        AlwaysCreateGenerate,
        AlwaysCreateGenerateEvenForDefaultReconstructionType,
        AlwaysKeepFullArchAsOneBarEvenIfSplitCurveDefined,
        Default,
        Never
    }
}
