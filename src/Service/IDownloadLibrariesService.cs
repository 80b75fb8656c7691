/*
 * Builds library download requests from an action and a serial number, and asynchronously shows a
 * download manager or website, returning a nullable bool.
 */
using System.Threading.Tasks;
using DentalConfig;

namespace DentalHelperLib.Service;

public interface IDownloadLibrariesService
{
    LibraryDownloadRequest CreateLibraryDownloadRequest(string action, string serialNumber);

    Task<bool?> ShowDownloadManagerOrWebsite(string url, string action, IDentalCADWindow dentalCADWindow, IAsyncAwaitHelper asyncHelper, bool allowLibraryManager = true, string libraryManagerFilterString = null);
}
