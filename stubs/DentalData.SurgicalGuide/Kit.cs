// Stand-in for the host program's DentalData.SurgicalGuide.Kit; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public class Kit
    {
        public bool IsSigned { get; set; }
        public string KitKeyword { get; set; }
        public void LoadToTooth(DentalData.Scene scene, DentalData.Tooth tooth) { }
        public void RemoveFromTooth(DentalData.Tooth tooth)
        {
            if (tooth.SurgicalGuideConfiguration?.SurgicalKitData == this)
                tooth.SurgicalGuideConfiguration.SurgicalKitData = null;
        }
        public string KitName { get; set; }
        public bool IsGenericKit { get; set; }
        // Kept in an object field so that loading this type needs no WPF assembly (tests run under Mono).
        private object _supplierIconSource;
        public System.Windows.Media.Imaging.BitmapSource SupplierIconSource { get { return (System.Windows.Media.Imaging.BitmapSource)_supplierIconSource; } set { _supplierIconSource = value; } }
    }
}
