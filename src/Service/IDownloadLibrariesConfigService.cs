/*
 * Read-only settings for library downloads: engine build, language, theme, vendor product name and
 * version, library directories, and the library manager executable paths and start permission.
 */
namespace DentalHelperLib.Service;

public interface IDownloadLibrariesConfigService
{
    int EngineBuild { get; }
    string ImplantLibDir { get; }
    string LanguageId { get; }
    string LibraryDirectory { get; }
    bool LibraryManagerAllowStartExe { get; }
    string LibraryManagerExePathAbsolute { get; }
    string SurgicalGuideLibraryDirectory { get; }
    string ThemeFile { get; }
    string VendorProductName { get; }
    string VendorProductVersion { get; }
    string LibraryManagerExePath { get; }
}
