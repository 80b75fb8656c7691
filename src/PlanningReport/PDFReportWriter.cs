/*
 * Renders a report's pages to PDF in three stages. First, the WPF page visuals are serialized into
 * an in-memory XPS package. That package is then written to a temporary file and converted to a
 * temporary PDF with PdfSharp.Xps. Finally, the PDF is optionally given extra document info
 * entries and handed on to the report's destination path. Cancellation through the Abort flag or
 * the optional watchdog is checked between stages and surfaces as UserBreakException, the one
 * exception passed back to the caller; every other failure is shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalHelperLib.PlanningReport.Interfaces;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Xps;
using IOPath = System.IO.Path;
using Path = Alphaleonis.Win32.Filesystem.Path;
using File = Alphaleonis.Win32.Filesystem.File;

namespace DentalHelperLib.PlanningReport
{
    public class PDFReportWriter : IReportWriter
    {
        /// <summary>
        /// Set from outside to cancel; polled between conversion stages and during XPS writing,
        /// with the same effect as a pending cancellation on the watchdog.
        /// </summary>
        public bool Abort { get; set; }
        public PdfSharp.PageSize PageSize { get; set; } = PdfSharp.PageSize.A4;
        /// <summary>
        /// Each pair is written into the PDF document information dictionary under its key exactly
        /// as given; when the dictionary is empty the converted PDF is not reopened.
        /// </summary>
        public Dictionary<string, string> AdditionalPDFInfo { get; } = new Dictionary<string, string>();

        public bool PDFAutoShowAfterExport { get; set; }

        private async Task ConvertToPDF(IReport report, AsyncOperationWatchDog watchDog)
        {
            // GetTempFileName creates an empty file, which is why the XPS file can be opened with
            // FileMode.Open below, and why the finally block has files to remove even if
            // conversion never starts.
            var tempXpsFile = Path.GetTempFileName();
            var tempPdfFile = Path.GetTempFileName();
            try
            {
                using (var xpsMemoryStream = ConvertReportToXps(report.Pages.ToList(), watchDog))
                using (var xpsFileStream = new FileStream(tempXpsFile, FileMode.Open))
                {
                    await xpsMemoryStream.CopyToAsync(xpsFileStream).ConfigureAwait(false);
                }

                // watchDog is optional, so null counts as not cancelled; each check stops the work
                // before the next costly stage.
                if (Abort || (watchDog != null && watchDog.CancellationPending))
                    throw new UserBreakException();

                XpsConverter.Convert(tempXpsFile, tempPdfFile, 0);

                if (Abort || (watchDog != null && watchDog.CancellationPending))
                    throw new UserBreakException();

                if (AdditionalPDFInfo.Any())
                {
                    // The converted PDF is reopened, given the extra info entries and saved over
                    // the same temp file before it is moved.
                    var outputDocument = PdfReader.Open(tempPdfFile);

                    foreach (var info in AdditionalPDFInfo)
                    {
                        outputDocument.Info.Elements[info.Key] = new PdfString(info.Value);
                    }

                    outputDocument.Save(tempPdfFile);
                }

                var dest = FileUtil.FileIOLongPath.RemoveUNCMarker(report.FilePathCompleteUNC);
                if (Abort || (watchDog != null && watchDog.CancellationPending))
                    throw new UserBreakException();

                // Hands the finished temp PDF to the file helper, which places it at the
                // destination with the UNC marker stripped.
                FileUtil.ReplaceOrMoveAFileWithRetriesForFileSharingViolations(tempPdfFile, dest, false, 30, 100, false);
                if (PDFAutoShowAfterExport)
                {
                    // A failure to launch the viewer is reported on its own and does not fail the
                    // export.
                    try
                    {
                        ProcessFactory.Start(report.FilePathCompleteUNC);
                    }
                    catch (Exception exc)
                    {
                        SolverenMessageBox.Show(ConfigBase.Translation.StringFormat("ErrorStartingPDFViewer", 
                            FileUtil.FileIOLongPath.RemoveUNCMarker(report.FilePathCompleteUNC), exc.Message), 
                            ConfigBase.Translation["Error"], 
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation is rethrown to the caller; any other failure ends here in a message
                // box, so WriteReportAsync completes normally after a failed export.
                if (ex is UserBreakException)
                    throw;

                SolverenMessageBox.Show(ConfigBase.Translation["PDFExportFailed"] + Environment.NewLine + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex), ConfigBase.Translation["PDFExport"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                try
                {
                    // Runs on success, failure and cancellation; the File.Exists check skips temp
                    // files that are already gone.
                    foreach (var f in new[] { tempXpsFile, tempPdfFile })
                        if (File.Exists(f)) File.Delete(f);
                }
                catch (Exception ex1)
                {
                    SolverenMessageBox.Show(ConfigBase.Translation["PDFFileClearFailed"] + Environment.NewLine + tempXpsFile + Environment.NewLine + ex1.ToString(), ConfigBase.Translation["PDFExport"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public async Task WriteReportAsync(IReport report, AsyncOperationWatchDog watchDog) 
        {
            await ConvertToPDF(report, watchDog).ConfigureAwait(false);
            return;
        }

        private MemoryStream ConvertReportToXps(IList<IReportPage> reportPages, AsyncOperationWatchDog watchDog)
        {
            var outputStream = new MemoryStream();
            var container = Package.Open(outputStream, FileMode.Create);
            var document = new XpsDocument(container, CompressionOption.NotCompressed);
            XpsDocumentWriter writer = XpsDocument.CreateXpsDocumentWriter(document);
            // Throwing from this handler stops the synchronous Write call below, so cancellation
            // can interrupt a long document part-way.
            writer.WritingProgressChanged += (obj, e) =>
            {
                if (Abort || (watchDog != null && watchDog.CancellationPending))
                    throw new UserBreakException();
            };

            var pxPageSizeRect = new Rect(PxPageSize());
            // The landscape rectangle only swaps width and height, e.g. 793 by 1123 becomes 1123
            // by 793.
            var pxPageSizeRectLandscape = new Rect(new Size(pxPageSizeRect.Height, pxPageSizeRect.Width));

            writer.WritingPrintTicketRequired += (sender, e) => 
            {
                if (e.CurrentPrintTicketLevel == PrintTicketLevel.FixedPagePrintTicket)
                {
                    // Sequence is treated as one-based, so the first page ticket maps to
                    // reportPages[0], matching the paginator's zero-based GetPage.
                    var reportPage = reportPages[e.Sequence - 1];

                    var ps = pxPageSizeRect;
                    
                    var o = PageOrientation.Portrait;

                    if (reportPage.Orientation == PdfSharp.PageOrientation.Landscape) 
                    {
                        ps = pxPageSizeRectLandscape;
                        o = PageOrientation.Landscape;
                    }
                    
                    // Arranging and updating layout here, just before the page is serialized,
                    // gives the visual its final size for that page's orientation.
                    reportPage.CompletePage.Arrange(ps);
                    reportPage.CompletePage.UpdateLayout();

                    // The media size always keeps portrait dimensions; landscape is expressed only
                    // through PageOrientation, while the content was arranged in the swapped
                    // rectangle above.
                    e.CurrentPrintTicket = new PrintTicket
                    {
                        PageMediaSize = new PageMediaSize(PageMediaSizeName.Unknown,
                            pxPageSizeRect.Width,
                            pxPageSizeRect.Height),
                        PageOrientation = o,
                        PageBorderless = PageBorderless.Borderless
                    };
                }
            };

            writer.Write(new ReportPaginator(reportPages));

            // Closing the document and then the package flushes all parts into the memory stream;
            // rewinding lets the caller copy it from the start.
            document.Close();
            container.Close();

            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;
        }

        /// <summary>
        /// Converts the PdfSharp paper size from points to WPF units of 1/96 inch; for example A4
        /// at 595 by 842 points gives about 793.3 by 1122.7.
        /// </summary>
        private Size PxPageSize()
        {
            var size = PdfSharp.PageSizeConverter.ToSize(PageSize);
            var graphicUnit = PdfSharp.Drawing.XGraphicsUnit.Point;

            PdfSharp.Drawing.XUnit x = new PdfSharp.Drawing.XUnit(size.Width, graphicUnit);
            PdfSharp.Drawing.XUnit y = new PdfSharp.Drawing.XUnit(size.Height, graphicUnit);

            return new Size(x.Presentation, y.Presentation);
        }

        /// <summary>
        /// Feeds the report pages to the XPS writer in list order; the count is fixed by the list,
        /// so it is reported as valid from the start.
        /// </summary>
        private class ReportPaginator : DocumentPaginator
        {
            private readonly IList<IReportPage> _reportPages;

            public ReportPaginator(IList<IReportPage> reportPages)
            {
                _reportPages = reportPages;
            }

            public override bool IsPageCountValid => true;

            public override int PageCount => _reportPages.Count;

            public override Size PageSize { get; set; }

            public override IDocumentPaginatorSource Source => null;

            /// <summary>
            /// pageNumber is zero-based; the page's own visual is wrapped, so it is the same
            /// element that was arranged in the print ticket handler.
            /// </summary>
            public override DocumentPage GetPage(int pageNumber)
            {
                return new DocumentPage((_reportPages[pageNumber]).CompletePage);
            }
        }
    }
}
