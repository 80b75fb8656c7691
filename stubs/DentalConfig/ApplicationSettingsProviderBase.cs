// Stand-in for the host program's DentalConfig.ApplicationSettingsProviderBase; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ApplicationSettingsProviderBase
    {
        public virtual string VendorProductName { get; set; }
        public bool UnitTestMode { get; set; }
        public bool ErrorReportingOnlyHandleExceptionsButDontShowWindow { get; set; }
        public string ErrorReportingWriteToFileAndExitForUnitTests { get; set; }
        public bool? IsDPIAwarePerMonitor { get; set; }
    }
}
