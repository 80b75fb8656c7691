// Stand-in for the host program's DentalBaseDotNet.VirtualGingivaDesignMode; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public enum VirtualGingivaDesignMode
    {
        DesignModeGingiva,
        DesignModeGingivaBottom,
        DesignModeGingivaWaxup,
        Never,
        NoDesign
    }
}
