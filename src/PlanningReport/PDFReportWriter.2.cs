/*
 * Renders a report to a PDF file one page at a time. Each page's WPF layout is sized to a PdfSharp
 * page and written to a temporary XPS file. That XPS is converted to a temporary PDF, which is
 * drawn as a form onto the matching page. After the page loop, extra info entries are added and
 * any existing target file is deleted; the document is then saved and optionally opened.
 * WriteReport converts pages inline, while WriteReportAsync hands each conversion to an
 * AsyncAwaitHelper and waits for those tasks before saving. The helper reference, the Abort flag
 * and the task list are instance state shared by both paths.
 */
using DentalConfig;
using DentalConfig.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using pd = System.Diagnostics.Debug;
using DentalHelperLib.PlanningReport.Interfaces;
using PdfSharp.Pdf;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Xps;
using System.IO.Packaging;
using System.Windows.Xps.Packaging;
using System.Printing;
using System.Windows.Documents.Serialization;

namespace DentalHelperLib.PlanningReport
{
    public class PDFReportWriter : IReportWriter
    {
        #region Fields & Properties

        /// <summary>
        /// The argument is always false where ConvertReportPageToPdfPage raises the event.
        /// </summary>
        public delegate void PageWrittenDelegate(bool switchToNextState);

        /// <summary>
        /// Raised after a page is drawn, but only while an async helper is set and running; being
        /// static, its handlers hear from every writer instance.
        /// </summary>
        public static event PageWrittenDelegate PageWritten;

        /// <summary>
        /// Set only for the span of WriteReportAsync; while it is null, PreparePdfDocument converts
        /// each page synchronously.
        /// </summary>
        private AsyncAwaitHelper _asyncAwaitHelper;

        private Dictionary<string, string> _additionalPDFInfo;

        /// <summary>
        /// Checked before each page; setting it makes PreparePdfDocument return null, so nothing is
        /// saved.
        /// </summary>
        public bool Abort { get; set; }

        /// <summary>
        /// Conversions can run at the same time on helper tasks, so drawing onto PdfSharp pages
        /// goes through this lock.
        /// </summary>
        private object lockForWritingPDF = new object();

        /// <summary>
        /// Collects every conversion task handed to the helper; WriteReportAsync awaits them in its
        /// finally block.
        /// </summary>
        private List<Task> _callAsyncTasks = new List<Task>();
        private PageSize _PageSize = PageSize.A4;

       

        public PDFReportWriter()
        {
            Abort = false;
        }

        public PageSize PageSize
        {
            get { return _PageSize; }
            set { _PageSize = value; }
        }

        private bool _pDFAutoShowAfterExport;

        public bool PDFAutoShowAfterExport
        {
            get { return _pDFAutoShowAfterExport; }
            set { _pDFAutoShowAfterExport = value; }
        }

        public Dictionary<string, string> AdditionalPDFInfo
        {
            get
            {
                // Created on first access; PreparePdfDocument reads the field itself, so info
                // entries are written only if this getter was used.
                if (_additionalPDFInfo == null)
                    _additionalPDFInfo = new Dictionary<string, string>();
                return _additionalPDFInfo;
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Returns null when aborted, when the helper stops running, or when the old target file
        /// can't be deleted. In async mode, page conversions may still be pending when it returns.
        /// </summary>
        private PdfDocument PreparePdfDocument(IReport report)
        {
            PdfSharp.Pdf.PdfDocument pdfReport = new PdfSharp.Pdf.PdfDocument();

            int nrOfPages = 0;
            foreach (var page in report.Pages)
            {
                if (Abort)
                    return null;
                var pdfPage = CreatePage();
                // Overrides the Portrait orientation set by CreatePage before PrepareReportPage
                // reads the page size.
                pdfPage.Orientation = page.Orientation;
                pdfReport.AddPage(pdfPage);

                // GetTempFileName creates an empty file, which the XPS writer overwrites;
                // ConvertReportPageToPdfPage deletes it after a successful conversion.
                string tempXpsFile = Alphaleonis.Win32.Filesystem.Path.GetTempFileName();

                // The WPF element is always rendered to XPS on the calling thread; only the
                // XPS-to-PDF conversion may be deferred.
                PrepareReportPage(tempXpsFile, pdfPage, page.CompletePage);

                Action convertingTask = () =>
                {
                    ConvertReportPageToPdfPage(tempXpsFile, pdfPage);
                };

                if (_asyncAwaitHelper != null)
                {
                    // If the helper has stopped, preparation ends with null; tasks already queued
                    // are still awaited in WriteReportAsync's finally.
                    if (_asyncAwaitHelper.IsRunning)
                        _callAsyncTasks.Add(_asyncAwaitHelper.callFuncAsync(convertingTask));
                    else
                        return null;
                    // Every third page (the 1st, 4th, 7th…) pushes an empty delegate through the
                    // dispatcher at Input priority, so higher-priority work queued on the UI
                    // thread can run first.
                    if (nrOfPages % 3 == 0)
                    {
                        try
                        {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new ThreadStart(delegate { }));
                        }
                        catch (Exception) { }; //ignore if it fails
                    }
                }
                else
                {
                    convertingTask();
                }
                nrOfPages++;
            }

            // Each key is used directly as an entry in the PDF info dictionary, and its value is
            // wrapped as a PdfString.
            if (_additionalPDFInfo != null)
            {
                foreach (var item in _additionalPDFInfo)
                {
                    pdfReport.Info.Elements[item.Key] = new PdfString(item.Value);
                }
            }

            try
            {
                // The old file is removed first so that the existence check after saving shows
                // whether the save succeeded. On failure, the user sees the path without its UNC
                // marker and nothing is written.
                if (Alphaleonis.Win32.Filesystem.File.Exists(report.FilePathCompleteUNC))
                {
                    Alphaleonis.Win32.Filesystem.File.Delete(report.FilePathCompleteUNC);
                }
            }
            catch (Exception ex)
            {
                SolverenMessageBox.Show(ConfigBase.Translation["PDFFileClearFailed"] + Environment.NewLine + FileUtil.FileIOLongPath.RemoveUNCMarker(report.FilePathCompleteUNC) + Environment.NewLine + ex.ToString(), ConfigBase.Translation["PDFExport"], MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
            return pdfReport;

        }

        /// <summary>
        /// Success is judged by whether the file exists after saving. A failed save deletes any
        /// partial file and shows the exception chain, or "Unknown Error" if there was no
        /// exception.
        /// </summary>
        private void WritePdfReport(IReport report, PdfDocument pdfReport)
        {
            Exception exception = null;
            try
            {
                // The save path has its UNC marker removed, while the existence checks around it
                // use the UNC form.
                pdfReport.Save(FileUtil.FileIOLongPath.RemoveUNCMarker(report.FilePathCompleteUNC));
            }
            catch (Exception ex)
            {
                exception = ex;
                if (Alphaleonis.Win32.Filesystem.File.Exists(report.FilePathCompleteUNC))
                    Alphaleonis.Win32.Filesystem.File.Delete(report.FilePathCompleteUNC);
            }
            if (!Alphaleonis.Win32.Filesystem.File.Exists(report.FilePathCompleteUNC))
            {
                SolverenMessageBox.Show(ConfigBase.Translation["PDFExportFailed"] + Environment.NewLine + (exception != null ? ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception) : " Unknown Error"), ConfigBase.Translation["PDFExport"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (PDFAutoShowAfterExport)
            {
                try
                {
                    ProcessFactory.Start(report.FilePathCompleteUNC);
                }
                catch (Exception ex)
                {
                    SolverenMessageBox.Show(ConfigBase.Translation.StringFormat("ErrorStartingPDFViewer", FileUtil.FileIOLongPath.RemoveUNCMarker(report.FilePathCompleteUNC), ex.Message), ConfigBase.Translation["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public virtual void WriteReport(IReport report)
        {
            // A null result means aborted or failed preparation, and the report is not saved.
            PdfDocument pdfReport = PreparePdfDocument(report);
            if (pdfReport == null)
                return;
            WritePdfReport(report, pdfReport);
        }

        /// <summary>
        /// Keeps the helper for the whole run so that page conversions become helper tasks. Saving
        /// happens only if the helper exists and no cancellation is pending.
        /// </summary>
        public async Task WriteReportAsync(IReport report, AsyncAwaitHelper asyncAwaitHelper)
        {
            _asyncAwaitHelper = asyncAwaitHelper;
            PdfDocument pdfReport = null;
            try
            {
                pdfReport = PreparePdfDocument(report);

                if (_asyncAwaitHelper != null && !_asyncAwaitHelper.CancellationPending)
                {
                    // Saving waits for the helper's running tasks, because pages are still being
                    // drawn until they finish.
                    await _asyncAwaitHelper.AwaitForRunningTasks();
                    if (pdfReport != null)
                        WritePdfReport(report, pdfReport);
                    else
                        return;
                }
                else
                    return;
            }
            finally
            {
                // The helper is cleared before the final wait, so tasks that finish afterwards no
                // longer raise PageWritten.
                _asyncAwaitHelper = null;
                await Task.WhenAll(_callAsyncTasks.ToArray());
            }
        }

        /// <summary>
        /// Size comes from PageSize (A4 unless set otherwise); callers replace the Portrait
        /// orientation with the report page's own.
        /// </summary>
        protected PdfPage CreatePage()
        {
            var page = new PdfPage();
            page.Size = PageSize;
            page.Orientation = PageOrientation.Portrait;
            return page;
        }

        /// <summary>
        /// Sizes the layout to the PDF page and writes it as a single XPS page. A null layout
        /// throws when a debugger is attached; otherwise the error is caught here and the page
        /// stays blank.
        /// </summary>
        protected void PrepareReportPage(string tempXpsFile, PdfPage page , FrameworkElement pageLayout)
        {
            if (pageLayout == null && System.Diagnostics.Debugger.IsAttached)
                throw new Exception("Please make sure the pageLayout is set");
            try
            {
                // Presentation units are 1/96 inch, matching WPF sizes; for example, A4's width of
                // about 595 points becomes about 794.
                double width = page.Width.Presentation;
                double height = page.Height.Presentation;

                pageLayout.Width = width;
                pageLayout.Height = height;

                Package package = Package.Open(tempXpsFile, System.IO.FileMode.Create);
                XpsDocument doc = new XpsDocument(package);
                var printTicket = new PrintTicket();
                printTicket.PageMediaSize = new PageMediaSize(width, height);
                printTicket.PageBorderless = PageBorderless.Borderless;
                var writer = XpsDocument.CreateXpsDocumentWriter(doc);
                writer.Write(pageLayout, printTicket);
                // Closing the document and then the package flushes the XPS to disk before the
                // converter reads it.
                doc.Close();
                package.Close();

            }
            catch (Exception ex)
            {
                // Only the message is rethrown, and only under a debugger; otherwise the failure
                // is silent.
                if (System.Diagnostics.Debugger.IsAttached)
                    throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Converts page 0 of the XPS file into a temporary PDF, loads it as a form and draws it at
        /// the origin at its own point size.
        /// </summary>
        protected void ConvertReportPageToPdfPage(string tempXpsFile, PdfPage page)
        {
            try
            {
                var tempPDFFile = Alphaleonis.Win32.Filesystem.Path.GetTempFileName();
                XpsConverter.Convert(tempXpsFile, tempPDFFile, 0);
                var form = XPdfForm.FromFile(tempPDFFile);

                lock (lockForWritingPDF)
                    XGraphics.FromPdfPage(page).DrawImage(form, new XRect(0, 0, form.PointWidth, form.PointHeight));

                // The temporary files are removed only when conversion and drawing succeed.
                Alphaleonis.Win32.Filesystem.File.Delete(tempXpsFile);
                Alphaleonis.Win32.Filesystem.File.Delete(tempPDFFile);

                if (_asyncAwaitHelper != null && _asyncAwaitHelper.IsRunning && PageWritten != null)
                    PageWritten(false);
            }
            catch (Exception ex)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    throw new Exception(ex.Message);
            }

        }
        #endregion
    }
}
