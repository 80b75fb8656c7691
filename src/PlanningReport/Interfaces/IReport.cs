/*
 * Contract for a report whose pages can be added, removed and numbered, with a full UNC file path.
 */
using System.Collections.Generic;

namespace DentalHelperLib.PlanningReport.Interfaces;

public interface IReport
{
    void AddPage(IReportPage page, bool insertAtIndex = false);
    void RemovePage(IReportPage page);
    void AddPageNumbers();
    IEnumerable<IReportPage> Pages { get; }

    string FilePathCompleteUNC
    {
        get; set;
    }

}
