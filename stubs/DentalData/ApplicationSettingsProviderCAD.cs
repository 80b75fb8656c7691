// Stand-in for the host program's DentalData.ApplicationSettingsProviderCAD; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationSettingsProviderCAD : DentalConfig.ApplicationSettingsProviderBase
    {
        public static int CustomerID { get; set; }
        public int MenuItemHeight { get; set; }
        public bool MenuItemDropdownPostponeTranslationAndStyle { get; set; }
        public bool MenuItemImageUseCache { get; set; }
        public bool ColorizeMenuIcons { get; set; }
        public int MenuIconFrameColorCount { get; set; }
        public double MenuColorsDarkThemeTargetContrast { get; set; }
        public bool ColorizeMenuIconFrames { get; set; }
        public int MenuIconFrameWidth { get; set; }
        public bool InvertIconsInMenu { get; set; }
        public bool RecolorMenuIcons { get; set; }
        public bool MenuItemCenterText { get; set; }
        public bool MenuScaleByDpi { get; set; }
        public bool ShowMenuItemFilter { get; set; }
        public string OutputDisabledFileExtensionMarker { get; set; }
    }
}
