/*
 * Collects report pages and stamps each added page with shared header data. That data is one date
 * string taken at construction, patient and project names from the jaw, and a build label built
 * from application settings and the entry assembly version. Every add or remove renumbers all
 * pages as position over total. CreateReport wraps any UI element in a one-page report and hands
 * it to PDFReportWriter, and AddScreenshotPages lets derived reports lay out screenshots two per
 * page.
 */
using Alphaleonis.Win32.Filesystem;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib.PlanningReport.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib.PlanningReport
{
    public class PlanningReport : IReport
    {
        protected string ProjectName { get; set; }
        protected string PatientName { get; set; }
        protected string PracticeName { get; set; }
        protected string BuildInfo => $"{Config.ApplicationSettings.VendorProductName} {Config.ApplicationSettings.VendorProductVersion} - Engine build {System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Build.ToString()}"; 
        protected string Date { get; set; }
        protected List<ScreenshotItemInformation> Screenshots { get; set; }
        protected AsyncOperationWatchDog WatchDog { get; private set; }
        
        public List<IReportPage> pages = new List<IReportPage>();

        public PlanningReport(Jaw jaw, string reportName, AsyncOperationWatchDog watchDog = null) 
        {
            // Captured once, so every page of the report shows the same timestamp.
            Date = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            
            PatientName = jaw.PatientNameForDisplay;
            ProjectName = jaw.ProjectName;
            PracticeName = jaw.PracticeName;

            WatchDog = watchDog;
        }

        public PlanningReport(Jaw jaw, string reportName, string additionalProjectInformation, AsyncOperationWatchDog watchDog = null) : this(jaw, reportName, watchDog) 
        {
            // Appended after a space, so pages show the project name followed by the extra
            // information.
            ProjectName += " " + additionalProjectInformation;
        }

        /// <summary>
        /// Leaves all header fields null; pages added to such a report receive null date and names
        /// in place of their placeholder text.
        /// </summary>
        public PlanningReport()
        {
        }

        public void AddPage(IReportPage page, bool insertAtIndex = false)
        {
            // Index 1 puts the page directly after the first page, such as a cover; the list must
            // already hold at least one page or Insert throws.
            if (insertAtIndex) 
            {
                pages.Insert(1, page);
            }
            else
            {
                pages.Add(page);
            }
            // Renumbering runs before the header fields are copied, and the new page's number
            // already counts itself.
            AddPageNumbers();
                        
            page.Date = Date;
            page.PatientName = PatientName;
            page.ProjectName = ProjectName;
            page.BuildInfo = BuildInfo;
        }

        public void RemovePage(IReportPage page) 
        {
            pages.Remove(page);
            AddPageNumbers();
        }

        public virtual void AddPageNumbers() 
        {
            for (int i = 0; i < pages.Count; i++)
            {
                // Position over total, e.g. the third of five pages gets "3/5"; pages whose
                // PageNumber setter ignores the value still count in the total.
                pages[i].PageNumber = (i + 1).ToString() + "/" + pages.Count.ToString();
            }
        }
        
        public IEnumerable<IReportPage> Pages 
        {
            get { return pages; }
        }

        public string FilePathCompleteUNC
        {
            get;
            set;
        }

        public static async Task CreateReport(UIElement el, string path) 
        {
            try 
            {
                PlanningReport report = new PlanningReport();
                report.FilePathCompleteUNC = Path.Combine(path);
                var content = new ReportContentPage();
                content.ReplaceUI(el);
                report.AddPage(content);

                PDFReportWriter writer = new PDFReportWriter();
                writer.PDFAutoShowAfterExport = true;

                if (Config.ApplicationSettings.UseLetterFormatInsteadOfA4)
                    writer.PageSize = PdfSharp.PageSize.Letter;

                // No watchdog is passed and Abort stays false, so this export cannot be cancelled;
                // the writer reports its own conversion failures, leaving this catch mainly for
                // errors raised before conversion starts.
                await writer.WriteReportAsync(report, null);
            }
            catch (System.Exception exc)
            {
                SolverenMessageBox.Show(ConfigBase.Translation["PDFExportFailed"] + "  " + exc.Message, ConfigBase.Translation["PDFExport"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        protected void AddScreenshotPages() 
        {
            // Steps by two and takes up to two screenshots per page, e.g. five screenshots give
            // pages holding items 0-1, 2-3 and 4; Screenshots must be set by the derived report
            // first.
            for (int index = 0; Screenshots.Count > index; index = index + 2)
            {
                var screenshowPageContent = new ImplantPlanning.ImplantPlanningReport.PageContent.ScreenshotPageContent(Screenshots.Skip(index).Take(2));
                // The same object supplies the page title through its content info and becomes the
                // displayed content.
                var page = new ReportContentPage(screenshowPageContent);
                page.SetContent(screenshowPageContent);
                AddPage(page);
            }
        }
    }
}
