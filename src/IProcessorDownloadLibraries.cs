/*
 * Declares a download request flag with its URL and description keyword.
 */
namespace DentalHelperLib
{
    public interface IProcessorDownloadLibraries
    {
        bool DownloadNowRequested { get; set; }

        string DownloadURL { get; }

        string DownloadDescriptionKeyword { get; }
    }
}
