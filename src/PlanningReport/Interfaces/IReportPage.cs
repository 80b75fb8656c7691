/*
 * Contract for one report page: header strings for page number, title, patient, project, practice,
 * build and date, an error flag, a PdfSharp page orientation, content set through SetContent, and
 * the finished page as a WPF element.
 */
using PdfSharp;
using System.Windows;

namespace DentalHelperLib.PlanningReport.Interfaces;

public interface IReportPage
{
    string PageNumber
    {
        get;
        set;
    }

    string Title
    {
        get;
        set;
    }
    string PatientName
    {
        get;
        set;
    }
    string ProjectName
    {
        get;
        set;
    }
    string PracticeName
    {
        get;
        set;
    }
    string BuildInfo
    {
        get;
        set;
    }
    string Date
    {
        get;
        set;
    }

    bool ErrorOccurredDuringPlanning
    {
        get;
        set;
    }
    PageOrientation Orientation
    {
        get;
        set;
    }

    void SetContent(object content);

    FrameworkElement CompletePage
    {
        get;
    }

}
