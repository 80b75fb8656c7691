/*
 * Gathers report pages, stamping each one with the report's date, patient, project and build text
 * as it is added. After every add or remove, all pages are renumbered as "position/total". The
 * constructors copy the header values from a Jaw. CreateReport wraps any UI element in a one-page
 * report and sends it to PDFReportWriter. AddScreenshotPages turns the Screenshots list into pages
 * of two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DentalHelperLib.ImplantPlanning;
using DentalData;
using System.Reflection;
using System.Windows.Controls;
using DentalHelperLib.PlanningReport.Interfaces;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageContent;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageInformation;
using System.Windows;
using DentalConfig;
using DentalConfig.Utils;

namespace DentalHelperLib.PlanningReport
{
    public class PlanningReport : IReport
    {
        protected string ProjectName { get; set; }

        protected string PatientName { get; set; }

        protected string PracticeName { get; set; }

        /// <summary>
        /// Rebuilt on every read from the vendor settings and the entry assembly's build number.
        /// </summary>
        protected string BuildInfo { get { return Config.ApplicationSettings.VendorProductName + " " + Config.ApplicationSettings.VendorProductVersion + " - Engine build " + Assembly.GetEntryAssembly().GetName().Version.Build.ToString(); } }

        protected string Date { get; set; }

        protected List<ScreenshotItemInformation> Screenshots { get; set; }

        /// <summary>
        /// Also exposed as Pages; changes made through this field bypass AddPageNumbers.
        /// </summary>
        public List<IReportPage> pages = new List<IReportPage>();

        /// <summary>
        /// Date is captured once here, in the current culture's short date and time formats.
        /// </summary>
        public PlanningReport(Jaw jaw, string reportName)
        {
            Date = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            PatientName = jaw.PatientNameForDisplay;
            ProjectName = jaw.ProjectName;
            PracticeName = jaw.PracticeName;
        }

        /// <summary>
        /// Appends the extra text after a space.
        /// </summary>
        public PlanningReport(Jaw jaw, string reportName, string additionalProjectInformation):this(jaw, reportName)
        {
            ProjectName = ProjectName + " " + additionalProjectInformation;
        }

        /// <summary>
        /// Leaves the header values null, so pages added to such a report get null header fields.
        /// </summary>
        public PlanningReport()
        {
        }

        /// <summary>
        /// With insertAtIndex the page goes to index 1, which throws on an empty list. Header
        /// values are set after numbering, since numbering doesn't use them.
        /// </summary>
        public void AddPage(IReportPage page, Boolean insertAtIndex = false)
        {
            if (insertAtIndex)
            {
                this.pages.Insert(1, page);  //insert at page 2, page 1 should always be the title page
            }
            else
            {
                pages.Add(page);
            }
            AddPageNumbers();
            page.Date = this.Date;
            page.PatientName = this.PatientName;
            page.ProjectName = this.ProjectName;
            page.BuildInfo = this.BuildInfo;
        }

        public void RemovePage(IReportPage page)
        {
            pages.Remove(page);
            AddPageNumbers();
        }

        public virtual void AddPageNumbers()
        {
            //needs to be overridden for e.g. database reports!
            for (int i = 0; i < pages.Count; i++)
            {
                // With three pages, for example, the numbers are "1/3", "2/3" and "3/3".
                pages[i].PageNumber = (i + 1).ToString() + "/" + pages.Count.ToString();
            }
        }

        public IEnumerable<IReportPage> Pages
        {
            get { return pages; }
        }

        public string FilePathCompleteUNC { get; set; }

        public static void CreateReport(UIElement el, string path)
        {
            try
            {
                var report = new PlanningReport();

                // Combining a single element yields that path unchanged.
                report.FilePathCompleteUNC = Alphaleonis.Win32.Filesystem.Path.Combine(new string[] { path });
                var page = new ReportContentPage();
                page.ReplaceUI(el);
                report.AddPage(page, false);

                var writer = new PDFReportWriter();
                writer.PDFAutoShowAfterExport = true;
                // Otherwise the writer keeps its A4 default.
                if (Config.ApplicationSettings.UseLetterFormatInsteadOfA4)
                    writer.PageSize = PdfSharp.PageSize.Letter;
                writer.WriteReport(report);
            }
            catch (Exception ex)
            {
                // Any exception from building or writing is reported here with its message only.
                SolverenMessageBox.Show(ConfigBase.Translation["PDFExportFailed"] + "  " + ex.Message, ConfigBase.Translation["PDFExport"], MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        protected void AddScreenshotPages()
        {
            // Screenshots must be non-null; five items, for example, give i = 0, 2, 4 and pages
            // holding 2, 2 and 1.
            for (int i = 0; Screenshots.Count > i; i += 2)
            {
                var content = new ScreenshotPageContent(Screenshots.Skip(i).Take(2));
                var page = new ReportContentPage(content);
                page.SetContent(content);
                AddPage(page, false);
            }
        }
    }
}
