/*
 * Writes a report asynchronously under a watchdog, optionally showing the PDF after export.
 */
using DentalBaseDotNet;
using System.Threading.Tasks;

namespace DentalHelperLib.PlanningReport.Interfaces;

public interface IReportWriter
{
    bool PDFAutoShowAfterExport
    {
        get;
        set;
    }

    Task WriteReportAsync(IReport report, AsyncOperationWatchDog watchDog);

}
