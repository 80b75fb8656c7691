/*
 * Builds a surgical-guide report as an ordered list of pages: a cover, a second content page,
 * protocol pages for every tooth that has a sleeve, an optional anchor-pin overview,
 * legal-information pages, screenshots and a disclaimer, and then hands the gathered section
 * entries to the table-of-contents builder. InitializeAsync fixes that order. Per-tooth data is
 * collected concurrently into SurgicalGuideProtocolInformationItem objects, which are sorted along
 * the jaw before any page is made, so page numbers follow jaw order rather than finishing order.
 * Legal texts found while protocol pages are built go into queue fields, and
 * AddLegalInformationPages drains them later. Preview scenes made while drawing drill steps are
 * kept in a locked shared list and disposed once every page exists.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.ImplantPlanning;
using DentalData.LibraryPartInfoNS;
using DentalData.SurgicalGuide;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageContent;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility;
using DentalHelperLib.PlanningReport;
using DentalHelperLib.PlanningReport.Interfaces;
using DentalHelperLib.PlanningReport.PageContent;
using PdfSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using PdfSharp.Drawing;
using System.Drawing.Imaging;
using System.Windows.Threading;
using DentalHelperLib.PlanningReport.Utility;
using DentalData.LibraryServices;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
    /// <summary>
    /// Inherits the page list (pages, AddPage), PatientName, ProjectName, PracticeName, Screenshots
    /// and AddScreenshotPages from PlanningReport and uses them directly.
    /// </summary>
    public class SurgicalGuideReport : PlanningReport.PlanningReport
    {
        #region Properties

        private Jaw _jaw;
        private Scene _scene;
        /// <summary>
        /// Holds two different instances over the report's life: AddCoverPage builds one with cover
        /// image sizes and nulls it again, and AddSurgicalProtocolPages builds the one that the
        /// per-tooth collectors and InitializeAsync's final Clear use.
        /// </summary>
        private SurgicalGuideReportProtocolImageCreator _imageCreator;
        /// <summary>
        /// Only set when anchor pins exist, and only for the anchor-pin overview page.
        /// </summary>
        private ImplantPlanningReportImageCreator _implantReportImageCreator;
        private AsyncAwaitHelper _asyncAwaitHelper;
        /// <summary>
        /// Wraps the same AsyncAwaitHelper and is used wherever a WPF object (a new Scene, a
        /// drill-handle icon) must be created or read through it.
        /// </summary>
        private UIThreadCaller _uIThreadCaller;

        private string _title;
        private DateTime _timeStamp;

        /// <summary>
        /// Each queued list is one block for one tooth: a header tuple first, then label/text
        /// pairs. AddSurgicalProtocolPages enqueues in jaw order and AddLegalInformationPages
        /// dequeues, so legal pages keep that order.
        /// </summary>
        private Queue<List<Tuple<string, string>>> _legalInfosImplants = new Queue<List<Tuple<string, string>>>();
        private Queue<List<Tuple<string, string>>> _legalInfosSleeves = new Queue<List<Tuple<string, string>>>();
        /// <summary>
        /// Filled per anchor pin at the end of AddSurgicalProtocolPages, only for pins that have at
        /// least one text.
        /// </summary>
        private Queue<List<Tuple<string, string>>> _legalInfosAnchorPins = new Queue<List<Tuple<string, string>>>();
        
        /// <summary>
        /// Page break will be inserted behind this property limit reached
        /// </summary>
        private int pageBreakAfterNrOfChars = 5000;

        /// <summary>
        /// The four kit libraries are used only by the Get...FromProtocolStepByIdentifier helpers,
        /// which rebuild them from Config.KitLibrary if they have been set to null.
        /// </summary>
        private TissuePunchLibrary _genericTissuePunchLibrary = new TissuePunchLibrary(Config.KitLibrary);
        private DrillLibrary _genericDrillLibrary = new DrillLibrary(Config.KitLibrary);
        private DrillHandleLibrary _genericDrillHandleLibrary = new DrillHandleLibrary(Config.KitLibrary);
        private ImplantDriverLibrary _genericImplantDriverLibrary = new ImplantDriverLibrary(Config.KitLibrary);
        /// <summary>
        /// Collects every Scene created for drill-step previews and cross sections; it is written
        /// from concurrent tasks under a lock on the list itself and disposed at the end of
        /// InitializeAsync.
        /// </summary>
        private List<Scene> _drillProtocolScenes = new List<Scene>();
        /// <summary>
        /// When true, no tooth gets drill-sequence pages, whatever the application setting says.
        /// </summary>
        private bool _skipFullDrillSequenceGeneration;
        /// <summary>
        /// Set by OR in HasOptionalPropertiesForSelectedTeeth, so one tooth with a drill protocol
        /// is enough; read by AddDisclaimerPage.
        /// </summary>
        private bool _hasAtLeastOneDrillProtocolPage = false;
        /// <summary>
        /// Top-level section entries for the whole report; each entry's number is its position in
        /// this list plus one at the moment it is added.
        /// </summary>
        private List<IndexPageItem> _tableOfContents = new List<IndexPageItem>();

        public delegate void PageWrittenDelegate(bool switchToNextState);
        /// <summary>
        /// Static, so one handler is shared by every report instance. It is called with false after
        /// the overview page, after each tooth's pages and after the whole protocol section, and
        /// every call checks for null first.
        /// </summary>
        public static PageWrittenDelegate PageWritten;

        public bool Abort { get; set; }

        #endregion Properties


        #region Public Methods      

        public SurgicalGuideReport(Jaw jaw, Scene scene, string title, string additionalProjectInformation, DateTime timestamp, bool skipFullDrillSequenceGeneration, AsyncAwaitHelper asyncAwaitHelper) : 
            base(jaw, title, additionalProjectInformation)
        {
            _jaw = jaw;
            // Keeps only screenshots whose ExportTargets bit mask contains the documentation flag;
            // comparing the masked value with the flag itself means that, if the flag has several
            // bits, all of them must be set.
            Screenshots = _jaw.ScreenshotsData.Screenshots.Where(info => (info.ExportTargets & ScreenshotItemInformation.ExportTarget_Documentation) == ScreenshotItemInformation.ExportTarget_Documentation).ToList();
            _scene = scene;            
            _asyncAwaitHelper = asyncAwaitHelper;
            // Built from the helper passed in, so UI-thread calls go through the same helper as
            // the async work.
            _uIThreadCaller = new UIThreadCaller(asyncAwaitHelper);
            _skipFullDrillSequenceGeneration = skipFullDrillSequenceGeneration;            
            Abort = false;
            _title = title;
            _timeStamp = timestamp;
        }

        /// <summary>
        /// Must be awaited once after construction; page order here is the order in the finished
        /// report, and later steps read state the earlier ones set.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                // The cover must be added first so it is page 1; it makes and throws away its own
                // image creator.
                AddCoverPage(_title, _timeStamp);
                // Added second and before any protocol page, so every page number computed later
                // from pages.IndexOf already counts it.
                IReportPage overviewPage = new ReportContentPage();
                AddPage(overviewPage);

                if (SurgicalGuideReport.PageWritten != null)
                    SurgicalGuideReport.PageWritten(false);

                // Also fills the legal-information queues and _hasAtLeastOneDrillProtocolPage,
                // which the following steps need.
                await AddSurgicalProtocolPages();

                if (SurgicalGuideReport.PageWritten != null)
                    SurgicalGuideReport.PageWritten(false);

                // The anchor-pin overview page exists only when at least one pin is planned; it
                // receives the shared section list and this report to add to.
                if (ImplantPlanningHelper.AnchorPins.Any())
                {
                    _implantReportImageCreator = new ImplantPlanningReportImageCreator(_jaw, _scene);

                    await ImplantPlanningReport.AddAnchorPinOverviewPage(_asyncAwaitHelper, _implantReportImageCreator, this, _tableOfContents); 
                }

                // Has to run after AddSurgicalProtocolPages, because that method fills the queues
                // this one drains; legal pages therefore follow the protocol and anchor-pin pages.
                AddLegalInformationPages();
                // A one-based number taken before the screenshot pages are added: with 20 pages so
                // far, the first screenshot page is page 21.
                int firstScreenshotPageNumber = pages.Count + 1;
                AddScreenshotPages();

                // Points at the first screenshot page, counted before the screenshot pages were added.
                if (Screenshots.Count > 0)
                    _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1).ToString() + ". " + ConfigBase.Translation["ImplantPlanningReport.ScreenshotPageHeader"], firstScreenshotPageNumber, new List<IndexPageItem>()));

                // Placed after the protocol pages because it reads
                // _hasAtLeastOneDrillProtocolPage, which is only final once every tooth has been
                // processed.
                AddDisclaimerPage();

                // Runs only after every section has added its entry, so the table lists all
                // sections with their final page numbers.
                ImplantPlanningReport.CreateTableOfContents(_tableOfContents, this);
                foreach (var page in pages)
                {
                    // The error flag goes onto every page, cover and disclaimer included; a null
                    // HasValue counts as no error.
                    page.ErrorOccurredDuringPlanning = _jaw.ErrorReportingExceptionOccured.HasValue && _jaw.ErrorReportingExceptionOccured.Value;
                }

                // Releases the protocol image creator built in AddSurgicalProtocolPages; the
                // cover's creator was already cleared and nulled.
                _imageCreator.Clear();

                // The scenes stay alive until every page has been built and are disposed only
                // here; the list is then emptied so nothing refers to disposed scenes.
                foreach (var drillProtocolScene in _drillProtocolScenes)
                {
                    drillProtocolScene.Dispose();
                }
                _drillProtocolScenes.Clear();
            }
            catch (UserBreakException)
            {
                throw;
            }
        }
                
        #region Cover Page Functions 

        /// <summary>
        /// Creates Cover Page
        /// </summary>
        private void AddCoverPage(string reportName, DateTime timestamp)
        {
            // Added before its fields are set; the same object is then filled through both the
            // interface and the concrete type.
            IReportPage coverPage = new SurgicalGuideReportCoverPage();
            AddPage(coverPage);

            #region Set Cover Page Variables

            coverPage.Title = reportName;
            coverPage.Date = timestamp.ToShortDateString();
            // An empty or null patient name is replaced by the translated "not available" text, as
            // the date of birth and practice name are below.
            coverPage.PatientName = string.IsNullOrEmpty(PatientName) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : PatientName;
            coverPage.ProjectName = ProjectName;
            coverPage.PracticeName = PracticeName;
            // The cast cannot fail, since coverPage was just built as this type; it gives access
            // to the fields the interface lacks.
            SurgicalGuideReportCoverPage coverPageContent = coverPage as SurgicalGuideReportCoverPage;


            if (_jaw.PatientDateOfBirth.HasValue)
            {
                coverPageContent.DateOfBirth = _jaw.PatientDateOfBirth.Value.Date.ToShortDateString();
            }
            else
            {
                coverPageContent.DateOfBirth = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            }

            if (string.IsNullOrEmpty(coverPageContent.PracticeName))
            {
                coverPageContent.PracticeName = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            }

            // Dual-jaw planning and the presence of any fixation-guide part decide below which
            // image slot each guide part is drawn into.
            coverPageContent.IsDualJawPlanning = _jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.ImplantPlanningDualJaw;
            coverPageContent.IsAnyFixationGuideAvailable = _jaw.AllPartsOfType(ToothPartType.StaticOcclusionCarrierFinalMesh).Count > 0;
            // Default captions: the static jaw is the lower jaw for dual-jaw or lower-jaw planning
            // and the upper jaw otherwise. The dual-jaw branch without fixation guides replaces
            // these captions later.
            coverPageContent.SurgicalGuideImageCaptionForStaticJaw = (_jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.ImplantPlanningDualJaw ||
                                                                      _jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.ImplantPlanningLowerJaw) ?
                ConfigBase.Translation["SurgicalGuideReport.OverviewImageCaption.SurgicalGuide.LowerJaw"] :
                ConfigBase.Translation["SurgicalGuideReport.OverviewImageCaption.SurgicalGuide.UpperJaw"];
            coverPageContent.FixationGuideImageCaptionForStaticJaw = (_jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.ImplantPlanningDualJaw ||
                                                                      _jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.ImplantPlanningLowerJaw) ?
                ConfigBase.Translation["SurgicalGuideReport.OverviewImageCaption.FixationGuide.LowerJaw"] :
                ConfigBase.Translation["SurgicalGuideReport.OverviewImageCaption.FixationGuide.UpperJaw"];
            // A moving-jaw caption exists only in dual-jaw planning; otherwise it is an empty
            // string.
            coverPageContent.SurgicalGuideImageCaptionForMovingJaw = (_jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.ImplantPlanningDualJaw) ?
                ConfigBase.Translation["SurgicalGuideReport.OverviewImageCaption.SurgicalGuide.UpperJaw"] : string.Empty;
            coverPageContent.FixationGuideImageCaptionForMovingJaw = (_jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.ImplantPlanningDualJaw) ?
                ConfigBase.Translation["SurgicalGuideReport.OverviewImageCaption.FixationGuide.UpperJaw"] : string.Empty;

            int frontImageWidth = 105;
            int frontImageHeight = 105;
            
            // The cover gets its own creator with 105 by 105 pixel images, separate from the
            // protocol creator made later with drill image sizes.
            _imageCreator = new SurgicalGuideReportProtocolImageCreator(_jaw, _scene, frontImageWidth, frontImageHeight, coverPageContent.FontFamily, _uIThreadCaller);

            //Add first surgical guide overview image
            var toothPartTypes = new ToothPartTypeCollection(
                 new ToothPartType[] { ToothPartType.SurgicalTemplate, ToothPartType.StaticOcclusionCarrierFinalMesh });

            // Goes over every surgical template and fixation-guide part; if several parts match
            // the same case, the last one found overwrites the earlier image.
            foreach (ToothPart toothPart in _jaw.AllPartsOfTypes(toothPartTypes))
            {
                // Dual jaw with a fixation guide: lower parts fill the static-jaw slots and upper
                // parts the moving-jaw slots, each by guide type.
                if (coverPageContent.IsDualJawPlanning)
                {
                    if (coverPageContent.IsAnyFixationGuideAvailable)
                    {
                        if (toothPart.PartType == ToothPartType.SurgicalTemplate && toothPart.Tooth.IsLower == true)
                        {
                            coverPageContent.SurgicalGuideImageForStaticJaw = _imageCreator.GetOverviewImageForSurgicalGuide(toothPart, ToothPartTypeCollection.SurgicalGuideOverviewImageAdditionalToothParts, JawType.FullLowerJaw);
                        }
                        else if (toothPart.PartType == ToothPartType.SurgicalTemplate && toothPart.Tooth.IsUpper == true)
                        {
                            coverPageContent.SurgicalGuideImageForMovingJaw = _imageCreator.GetOverviewImageForSurgicalGuide(toothPart, ToothPartTypeCollection.SurgicalGuideOverviewImageAdditionalToothParts, JawType.FullUpperJaw);
                        }
                        else if (toothPart.PartType == ToothPartType.StaticOcclusionCarrierFinalMesh && toothPart.Tooth.IsLower == true)
                        {
                            coverPageContent.FixationGuideImageForStaticJaw = _imageCreator.GetOverviewImageForSurgicalGuide(toothPart, ToothPartTypeCollection.FixationGuideOverviewImageAdditionalToothParts, JawType.FullLowerJaw);
                        }
                        else if (toothPart.PartType == ToothPartType.StaticOcclusionCarrierFinalMesh && toothPart.Tooth.IsUpper == true)
                        {
                            coverPageContent.FixationGuideImageForMovingJaw = _imageCreator.GetOverviewImageForSurgicalGuide(toothPart, ToothPartTypeCollection.FixationGuideOverviewImageAdditionalToothParts, JawType.FullUpperJaw);
                        }
                    }
                    else
                    {
                        // Dual jaw without a fixation guide: both surgical templates are shown,
                        // the upper in the surgical-guide static slot and the lower in the
                        // fixation-guide static slot, and the captions are rewritten to say which
                        // jaw's surgical guide each one is.
                        if (toothPart.PartType == ToothPartType.SurgicalTemplate && toothPart.Tooth.IsUpper == true)
                        {
                            coverPageContent.SurgicalGuideImageForStaticJaw = _imageCreator.GetOverviewImageForSurgicalGuide(toothPart, ToothPartTypeCollection.SurgicalGuideOverviewImageAdditionalToothParts, JawType.FullUpperJaw);
                            coverPageContent.SurgicalGuideImageCaptionForStaticJaw = ConfigBase.Translation["SurgicalGuideReport.OverviewImageCaption.SurgicalGuide.UpperJaw"];
                        }
                        else if (toothPart.PartType == ToothPartType.SurgicalTemplate && toothPart.Tooth.IsLower == true)
                        {
                            coverPageContent.FixationGuideImageForStaticJaw = _imageCreator.GetOverviewImageForSurgicalGuide(toothPart, ToothPartTypeCollection.SurgicalGuideOverviewImageAdditionalToothParts, JawType.FullLowerJaw);
                            coverPageContent.FixationGuideImageCaptionForStaticJaw = ConfigBase.Translation["SurgicalGuideReport.OverviewImageCaption.SurgicalGuide.LowerJaw"];
                        }
                    }
                }
                else
                {
                    // Single-jaw planning: one surgical-guide image and one fixation-guide image,
                    // rendered for the upper or lower full jaw by the part's tooth.
                    if (toothPart.PartType == ToothPartType.SurgicalTemplate)
                    {
                        coverPageContent.SurgicalGuideImageForStaticJaw = _imageCreator.GetOverviewImageForSurgicalGuide(toothPart, ToothPartTypeCollection.SurgicalGuideOverviewImageAdditionalToothParts, toothPart.Tooth.IsUpper == true ? JawType.FullUpperJaw : JawType.FullLowerJaw);
                    }
                    else if (toothPart.PartType == ToothPartType.StaticOcclusionCarrierFinalMesh)
                    {
                        coverPageContent.FixationGuideImageForStaticJaw = _imageCreator.GetOverviewImageForSurgicalGuide(toothPart, ToothPartTypeCollection.FixationGuideOverviewImageAdditionalToothParts, toothPart.Tooth.IsUpper == true ? JawType.FullUpperJaw : JawType.FullLowerJaw);
                    }
                }
            }
            // The cover images are already stored on the page content, so the creator is cleared
            // and dropped before the protocol section builds its own.
            _imageCreator.Clear();
            _imageCreator = null;
            #endregion Set Cover Page Variables
        }
        #endregion Cover Page Functions

        /// <summary>
        /// Collects every sleeve tooth's data in parallel, then builds pages in jaw order: one
        /// portrait page per tooth without a drill sequence, or landscape drill-sequence pages for
        /// teeth with one. Each page gets a numbered sub-entry "N.k", where N is the next top-level
        /// number and k counts pages across all teeth; after the loop, the main "N." entry is added
        /// with these sub-entries and the page of the first one. With no section yet, the entries
        /// read "1.1 Tooth 14", "1.2 Tooth 16 : …", and the main entry is "1.".
        /// </summary>
        private async Task AddSurgicalProtocolPages()
        {

            try
            { 
                //New List for every page
                List<IndexPageItem> tableOfContents = new List<IndexPageItem>();
                // Worked out once and passed to every drill-sequence page.
                string patientNameForReport = string.IsNullOrEmpty(PatientName) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : PatientName;

                IReportPage currentPage = null;

                //Get teeth with sleeves
                var teeth = _jaw.Teeth.FindAll(t => t.SurgicalGuideConfiguration != null && t.SurgicalGuideConfiguration.Sleeve != null).ToList<Tooth>(); 

                #region Surgical Protocol (all teeth)

                // This first instance only supplies the image row height resource and the font
                // family for the image creator; the per-tooth pages make new instances.
                var currentSurgicalProtocolPageContent = new SurgicalGuideReportProtocolPageContent();
                List<SurgicalGuideReportProtocolStepsOverviewPage> overviewContent = new List<SurgicalGuideReportProtocolStepsOverviewPage>();

                GridLength imageRowHeightForDrill = (GridLength)currentSurgicalProtocolPageContent.TryFindResource("imageRowHeight");
                int imageWidthInPixelForDrill = 79;
                // The resource's height is multiplied by 0.26458 and cut to an integer: a row
                // height of 200 gives 52.916 and so 52 pixels.
                int imageHeightInPixelForDrill = (int)(imageRowHeightForDrill.Value * 0.26458);//In mm at 300dpi

                // Must exist before the tasks below start, because every per-tooth collector draws
                // through _imageCreator.
                _imageCreator = new SurgicalGuideReportProtocolImageCreator(_jaw, _scene, imageWidthInPixelForDrill, imageHeightInPixelForDrill, currentSurgicalProtocolPageContent.FontFamily, _uIThreadCaller);

                // A concurrent bag, because the per-tooth tasks add to it at the same time; its
                // order says nothing, so it is sorted afterwards.
                ConcurrentBag<(Tooth, OptionalPropertiesForReport, SurgicalGuideProtocolInformationItem)> itemsBag = new();

                // One deferred task per tooth; nothing runs until the helper is handed the whole
                // array.
                Func<Task>[] tasks = new Func<Task>[teeth.Count];
                int taskIndex = 0;
                foreach (var tooth in teeth)
                {
                    // The local function captures this iteration's tooth; C# gives each foreach
                    // iteration its own variable, so every task sees its own tooth.
                    async Task addItem()
                    {
                        OptionalPropertiesForReport optionalProperties = new OptionalPropertiesForReport();

                        // A fresh OptionalPropertiesForReport per tooth, so the flags describe
                        // this tooth only; HasDrillProtocol set here chooses which data is
                        // collected next.
                        HasOptionalPropertiesForSelectedTeeth(tooth, optionalProperties);

                        #region Collect Protocol Information
                        // Returns null if cancellation was requested before collection started.
                        SurgicalGuideProtocolInformationItem item = await CollectSurgicalProtocolInformationForTooth(tooth, optionalProperties.HasDrillProtocol);

                        itemsBag.Add((tooth, optionalProperties, item));
                        #endregion Collect Protocol Information
                    }

                    tasks[taskIndex++] = addItem;
                }

                // The helper's awaited result is itself a set of tasks, which WhenAll then waits
                // for, so all per-tooth data is ready past this line.
                await Task.WhenAll(await _asyncAwaitHelper.callFuncAsyncMultiple(tasks));

                // Sorted with ToothSorter along the jaw so pages, sub-entry numbers and legal
                // blocks follow tooth position, whatever order the tasks finished in.
                var allProtocolsSorted = itemsBag
                    .OrderBy(i => i.Item1, Comparer<Tooth>.Create((x, y) => ToothSorter.SortTeethAlongJawCompare(x, y)))
                    .ToList();

                // Starts at 1 and grows by one for every page added in this section, across all
                // teeth.
                int k = 1; //Index to distinguish table of contents entries

                foreach (var pInfoItem in allProtocolsSorted)
                {
                    // The list is reused per tooth and holds only this tooth's drill-sequence
                    // pages, so the fill loop below touches only them.
                    overviewContent.Clear();
                    currentSurgicalProtocolPageContent = null;

                    OptionalPropertiesForReport optionalProperties = pInfoItem.Item2;
                    Tooth tooth = pInfoItem.Item1;
                    SurgicalGuideProtocolInformationItem item = pInfoItem.Item3;

                    #region Create normal page if no drill protocol
                    // Without a drill sequence the tooth gets one portrait page built for a single
                    // tooth.
                    if (!optionalProperties.HasDrillProtocol)
                    {
                        //Create normal page if no drill protocol
                        currentSurgicalProtocolPageContent = new SurgicalGuideReportProtocolPageContent();

                        //add header for every column/tooth on every page
                        currentSurgicalProtocolPageContent.AddRowSectionsAndRowHeaders(1, optionalProperties);

                        //Add normal page
                        currentPage = new ReportContentPage(currentSurgicalProtocolPageContent);
                        currentPage.SetContent(currentSurgicalProtocolPageContent);
                        AddPage(currentPage as ReportContentPage);

                        //Add Anchor entry                       
                        string tableOfContentTitle = (_tableOfContents.Count + 1).ToString() + ".";
                        tableOfContentTitle += k + " "+ ConfigBase.Translation["Tooth"] + " " + tooth.ToothNumberForDisplay;
                        k++;

                        // pages.IndexOf plus one turns the zero-based position into the printed
                        // page number.
                        tableOfContents.Add(new IndexPageItem(tableOfContentTitle, pages.IndexOf(currentPage) + 1, new List<IndexPageItem>()));
                    }
                    #endregion Create normal page if no drill protocol
                    #region Create drill protocol pages if drill protocol
                    else
                    {
                        // HasDrillProtocol already required a non-null protocol, but it is read
                        // again with a null-conditional here; if null, the tooth gets no page.
                        DrillProtocol protocol = tooth.SurgicalGuideConfiguration?.DrillProtocol;
                        if (protocol != null)
                        {
                            Trace.WriteLine($"Protocol found: {protocol.DisplayInformationDescriptorForSelected} for tooth: {tooth.ToothNumberForDisplay}");

                            // With the decrement at the end, the loop runs with i = 0, 7, 13, 19…,
                            // one page per value below the step count. Seven steps give one page,
                            // eight give two, fourteen give three (0, 7 and 13).
                            for (int i = 0; i < protocol.ProtocolSteps.Count; i += 7)
                            {
                                #region Create drill protocol page
                                // Each page's content object is kept in overviewContent so it can
                                // be filled with data after every page of this tooth exists.
                                overviewContent.Add(new SurgicalGuideReportProtocolStepsOverviewPage());
                                ReportContentPage drillProtocolPage = new ReportContentPage();
                                drillProtocolPage.IsHeaderVisible = false;
                                drillProtocolPage.SetContent(overviewContent.Last());
                                drillProtocolPage.Orientation = PageOrientation.Landscape;
                                drillProtocolPage.SetContent(overviewContent.Last());
                                AddPage(drillProtocolPage);
                                #endregion Create drill protocol page

                                #region Create table of content entry
                                // Every drill-sequence page gets its own sub-entry and its own k,
                                // so a tooth with three such pages uses three numbers.
                                string tableOfContentTitle = (_tableOfContents.Count + 1).ToString() + ".";
                                tableOfContentTitle += k + " " + ConfigBase.Translation["Tooth"] + " " + tooth.ToothNumberForDisplay
                                                                    + " : " + ConfigBase.Translation["SurgicalGuideReport.DrillProtocolLabel"];
                                k++;

                                tableOfContents.Add(new IndexPageItem(tableOfContentTitle, pages.IndexOf(drillProtocolPage) + 1, new List<IndexPageItem>()));
                                #endregion Create table of content entry

                                // decrease the index by one here
                                // to not skip a specific drill protocol step every 7th step
                                // which might make it difficult to get an overview
                                if (i > 0) i--;
                            }
                        }
                    }
                    #endregion Create drill protocol pages if drill protocol

                    #region Collect Information for legal page and commentaries if necessary
                    // Built per tooth and queued only when it has content, so teeth with no texts
                    // add no legal block.
                    List<Tuple<string, string>> legalInfosImplants = new List<Tuple<string, string>>();
                    List<Tuple<string, string>> legalInfosSleeves = new List<Tuple<string, string>>();

                    // A header pair with the tooth number and implant model opens the block, and
                    // it is added only if at least one of the three texts exists; the collectors
                    // store null rather than empty text, which keeps empty libraries out.
                    if (item.ImplantLegalInformation != null || item.ImplantComment != null || item.ImplantPartName != null)
                    {
                        legalInfosImplants.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationTooth"] + " " + tooth.ToothNumberForDisplay + ": ", item.ImplantModel));
                        if (item.ImplantLegalInformation != null)
                        {
                            legalInfosImplants.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationImplant"], item.ImplantLegalInformation));
                        }
                        if (item.ImplantComment != null)
                        {
                            legalInfosImplants.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.CommentImplant"], item.ImplantComment));
                        }
                        if (item.ImplantPartName != null)
                        {
                            legalInfosImplants.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.ImplantPartName"], item.ImplantPartName));
                        }

                        _legalInfosImplants.Enqueue(legalInfosImplants);
                    }
                    // Sleeve, drill and drill-handle texts share one block, headed by the sleeve's
                    // display information, in the order sleeve, drill, drill handle, drill
                    // comment, handle comment.
                    if (item.SleeveLegalInformation != null || item.SleeveComment != null || item.DrillLegalInformation != null || item.DrillHandleLegalInformation != null || item.DrillComment != null || item.DrillHandleComment != null)
                    {
                        legalInfosSleeves.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationTooth"] + " " + tooth.ToothNumberForDisplay + ": ", item.SleeveDisplayInformation));
                        if (item.SleeveLegalInformation != null)
                        {
                            legalInfosSleeves.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationSleeve"], item.SleeveLegalInformation));
                        }
                        if (item.SleeveComment != null)
                        {
                            legalInfosSleeves.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.CommentSleeve"], item.SleeveComment));
                        }
                        if (item.DrillLegalInformation != null)
                        {
                            legalInfosSleeves.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationDrill"], item.DrillLegalInformation));
                        }
                        if (item.DrillHandleLegalInformation != null)
                        {
                            legalInfosSleeves.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationDrillHandle"], item.DrillHandleLegalInformation));
                        }
                        if (item.DrillComment != null)
                        {
                            legalInfosSleeves.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.CommentDrill"], item.DrillComment));
                        }
                        if (item.DrillHandleComment != null)
                        {
                            legalInfosSleeves.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.CommentDrillHandle"], item.DrillHandleComment));
                        }

                        _legalInfosSleeves.Enqueue(legalInfosSleeves);
                    }
                    #endregion Collect Information for legal page and commentaries if necessary

                    #region Set Value in surgical protocol page for each part of drill protocol
                    // Each drill-sequence page gets the same item plus its index in this tooth's
                    // page list, so it can show its own part of the sequence.
                    if (optionalProperties.HasDrillProtocol)
                    {
                        for (int i = 0; i < overviewContent.Count; i++)
                        {
                            overviewContent[i].AddInformation(item, patientNameForReport, ProjectName, _jaw.ImplantPlanningData.SelectedJawForPlanning, i);
                        }
                    }
                    else
                    {
                        // Only reached when HasDrillProtocol is false, which is exactly when the
                        // portrait content was made above.
                        currentSurgicalProtocolPageContent.AddInformationColumn(item, optionalProperties, 1);
                    }
                    #endregion Set Value in surgical protocol page for each part of drill protocol

                    // Called after each tooth so a listener can advance per tooth.
                    if (PageWritten != null)
                        PageWritten(false);
                }

                //Add anchor pin legal information
                foreach (AnchorPin p in ImplantPlanningHelper.AnchorPins)
                {
                    var legalInfosAnchorPins = new List<Tuple<string, string>>();
                    // Anchor-pin blocks come from the pin's selected library entry and from its
                    // first library part in the application language.
                    if (!string.IsNullOrEmpty(p.FixationConfig.SelectedLibraryEntry.LegalInformation))
                    {
                        legalInfosAnchorPins.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationAnchorPin"], p.FixationConfig.SelectedLibraryEntry.LegalInformation));
                    }

                    if (p.LibraryPartInfo != null && p.LibraryPartInfo.Parts != null && p.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] != null)
                    {
                        var part = p.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
                        if (part != null)
                        {
                            if (!string.IsNullOrEmpty(part.PartComment))
                            {
                                legalInfosAnchorPins.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.AnchorPinPartComment"], part.PartComment));
                            }

                            if (!string.IsNullOrEmpty(part.PartName))
                            {
                                legalInfosAnchorPins.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.AnchorPinPartName"], part.PartName));
                            }
                        }
                    }

                    // Only pins with at least one text get a block, with a header pair naming the
                    // pin index and its display information put at the front.
                    if (legalInfosAnchorPins.Count > 0)
                    {
                        legalInfosAnchorPins.Insert(0, new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.InformationAnchorPin"] + " " + p.PinIndex + " : ", p.FixationConfig.SelectedLibraryEntry.DisplayInformation));
                        _legalInfosAnchorPins.Enqueue(legalInfosAnchorPins);
                    }
                }

                //Add Main Entry for Surgical Protocol
                _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1).ToString() + ". " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Title.v1"], tableOfContents[0].PageNumber, tableOfContents));


                currentPage = null;
                currentSurgicalProtocolPageContent = null;
                tableOfContents = null;
                patientNameForReport = null;
                overviewContent = null;
                #endregion Surgical Protocol (all teeth)

            }
            catch (UserBreakException)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates Disclaimer Page
        /// </summary>
        private void AddDisclaimerPage()
        {
            // Built with the jaw; the guide-data flags are copied only when the jaw and both its
            // surgical-guide and implant-planning data are present.
            DisclaimerPageContent disclaimerPageContent = new DisclaimerPageContent(_jaw, true);

            if (_jaw != null && _jaw.SurgicalGuideData != null && _jaw.ImplantPlanningData != null)
            {
                disclaimerPageContent.IsEdentulousCaseWithoutAnchorPinsButUserProceeds = _jaw.SurgicalGuideData.IsEdentulousCaseWithoutAnchorPinsButUserProceeds;
                disclaimerPageContent.HasIntersectionsWithBottomButUserProceeds = _jaw.SurgicalGuideData.HasIntersectionsWithBottomAfterFreeformingButUserProceeds;
                disclaimerPageContent.HasCollissionWithInvasivPartsButUserProceeds = _jaw.SurgicalGuideData.HasCollissionWithInvasivPartsButUserProceeds;
                disclaimerPageContent.HasIntersectionsWithClearanceObjectsButUserProceeds = _jaw.SurgicalGuideData.HasIntersectionsWithClearanceObjectsButUserProceeds;
                disclaimerPageContent.BaseMeshesForGuideDesignWereModifiedByUser = _jaw.SurgicalGuideData.BaseMeshesForGuideDesignWereModifiedByUser;
                disclaimerPageContent.MergedMeshesWereModifiedByUser = _jaw.SurgicalGuideData.MergedPartsWereModifiedByUser;

                // In dual-jaw planning the upper jaw is checked against the moving jaw's CT
                // alignment object, otherwise against the static jaw's. The flag is true if the
                // guide was designed on a different part or that alignment object was edited by
                // hand.
                if (_jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw.ContainsKey(JawType.FullUpperJaw))
                {
                    ToothPart utilizedToothPart = _jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.FullUpperJaw].PartUsedForGuideDesign;

                    if (_jaw.ImplantPlanningData.IsDualJawPlanning)
                    {
                        disclaimerPageContent.SurgicalGuideBaseMeshForUpperJawIsDifferentToCTAlignmentObject = !ImplantPlanningHelper.IsToothPartRegistrationObjectForMovingJaw(utilizedToothPart) || ImplantPlanningHelper.CTAlignmentObjectWasModifiedManuallyForMovingJaw();
                    }
                    else
                    {
                        disclaimerPageContent.SurgicalGuideBaseMeshForUpperJawIsDifferentToCTAlignmentObject = !ImplantPlanningHelper.IsToothPartRegistrationObjectForStaticJaw(utilizedToothPart) || ImplantPlanningHelper.CTAlignmentObjectWasModifiedManuallyForStaticJaw();
                    }
                }

                // The lower jaw is always checked against the static jaw's CT alignment object.
                if (_jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw.ContainsKey(JawType.FullLowerJaw))
                {
                    ToothPart utilizedToothPart = _jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.FullLowerJaw].PartUsedForGuideDesign;
                    disclaimerPageContent.SurgicalGuideBaseMeshForLowerJawIsDifferentToCTAlignmentObject = !ImplantPlanningHelper.IsToothPartRegistrationObjectForStaticJaw(utilizedToothPart) || ImplantPlanningHelper.CTAlignmentObjectWasModifiedManuallyForStaticJaw();
                }
            }

            // This is why the disclaimer must come after the protocol pages, which set this field.
            disclaimerPageContent.HasDrillProtocol = _hasAtLeastOneDrillProtocolPage;
            IReportPage disclaimerPage = new ReportContentPage(disclaimerPageContent);
            disclaimerPage.SetContent(disclaimerPageContent);
            AddPage(disclaimerPage as ReportContentPage);

            // Added after the page so IndexOf returns its final position; the entry takes the next
            // top-level number.
            _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1).ToString() + ". " + ConfigBase.Translation["ImplantPlanningReport.DisclaimerHeader"], pages.IndexOf(disclaimerPage) + 1, new List<IndexPageItem>()));
        }

        private void AddLegalInformationPages()
        {
            // Weighs a block by the summed length of both strings of every pair; this is the
            // measure compared with pageBreakAfterNrOfChars.
            Func<List<Tuple<string, string>>, int> cmpCountLegalInformationEntry = (tInfo) => tInfo.Sum(e => e.Item1.Length + e.Item2.Length);

            #region Legal Pages for Implants
            if (_legalInfosImplants != null)
            {
                while (_legalInfosImplants.Count > 0)
                {
                    // The do-while puts at least one block on each page and stops once the total
                    // reaches the limit, so a page can go past it. Blocks of 3000, 2500 and 1000
                    // characters give a page with the first two (5500) and a second with 1000.
                    int nrOfChars = 0;
                    List<List<Tuple<string, string>>> tInfos = new List<List<Tuple<string, string>>>();
                    do
                    {
                        var legalInfo = _legalInfosImplants.Dequeue();
                        tInfos.Add(legalInfo);
                        nrOfChars += cmpCountLegalInformationEntry(legalInfo);
                    } while (_legalInfosImplants.Count > 0 && nrOfChars < pageBreakAfterNrOfChars);

                    // One page per batch, with a numbered top-level entry each, so two implant
                    // legal pages produce two entries with the same title.
                    LegalInformationPageContent legalInfoPageContent = new LegalInformationPageContent(ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderImplants"], tInfos);
                    IReportPage legalInfoPage = new ReportContentPage(legalInfoPageContent);

                    legalInfoPage.SetContent(legalInfoPageContent);
                    AddPage(legalInfoPage as ReportContentPage);

                    _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1).ToString() + ". " + ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderImplants"], pages.IndexOf(legalInfoPage) + 1, new List<IndexPageItem>()));
                }
            }
            #endregion Legal Pages for Implants
            #region Legal Pages for Sleeves
            if (_legalInfosSleeves != null)
            {
                // Same paging as the implant blocks, with the sleeve header.
                while (_legalInfosSleeves.Count > 0)
                {
                    int nrOfChars = 0;
                    List<List<Tuple<string, string>>> tInfos = new List<List<Tuple<string, string>>>();
                    do
                    {
                        var legalInfo = _legalInfosSleeves.Dequeue();
                        tInfos.Add(legalInfo);
                        nrOfChars += cmpCountLegalInformationEntry(legalInfo);
                    } while (_legalInfosSleeves.Count > 0 && nrOfChars < pageBreakAfterNrOfChars);

                    LegalInformationPageContent legalInfoPageContent = new LegalInformationPageContent(ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderSleeves"], tInfos);
                    IReportPage legalInfoPage = new ReportContentPage(legalInfoPageContent);

                    legalInfoPage.SetContent(legalInfoPageContent);
                    AddPage(legalInfoPage as ReportContentPage);

                    _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1).ToString() + ". " + ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderSleeves"], pages.IndexOf(legalInfoPage) + 1, new List<IndexPageItem>()));
                }
            }
            #endregion Legal Pages for Sleeves
            #region Legal Pages for Anchor Pins
            if (_legalInfosAnchorPins != null)
            {
                // Same paging again for anchor-pin blocks; an empty queue adds no page and no
                // entry.
                while (_legalInfosAnchorPins.Count > 0)
                {
                    int nrOfChars = 0;
                    var legalInfosForPage = new List<List<Tuple<string, string>>>();
                    do
                    {
                        var legalInfo = _legalInfosAnchorPins.Dequeue();
                        legalInfosForPage.Add(legalInfo);
                        nrOfChars += cmpCountLegalInformationEntry(legalInfo);
                    }
                    while (_legalInfosAnchorPins.Count > 0 && nrOfChars < pageBreakAfterNrOfChars);

                    LegalInformationPageContent legalInfoPageContent = new LegalInformationPageContent(ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderAnchorPins"], legalInfosForPage);
                    IReportPage legalInfoPage = new ReportContentPage(legalInfoPageContent);

                    legalInfoPage.SetContent(legalInfoPageContent);
                    AddPage(legalInfoPage as ReportContentPage);

                    _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1).ToString() + ". " + ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderAnchorPins"], pages.IndexOf(legalInfoPage) + 1, new List<IndexPageItem>()));
                }
            }
            #endregion Legal Pages for Anchor Pins
        }

        /// <summary>
        /// Sets flags on the given object and only ever sets them to true, so a fresh object starts
        /// with all flags false; it returns early with nothing set for a null tooth, null target or
        /// a tooth without guide configuration.
        /// </summary>
        private void HasOptionalPropertiesForSelectedTeeth(Tooth tooth, OptionalPropertiesForReport optionalProperties)
        {
            if(tooth == null ||  optionalProperties == null)
            {
                return;
            }

            if (tooth.SurgicalGuideConfiguration == null)
                return;

            // A sleeve that can be placed freely marks the tooth for the freely-positioned rows.
            if (tooth.SurgicalGuideConfiguration.Sleeve != null)
            {
                if (tooth.SurgicalGuideConfiguration.Sleeve.CanBePositionedFreely == true)
                    optionalProperties.HasFreelyPositionedSleeves = true;
            }

            if (tooth.SurgicalGuideConfiguration.Drill != null && tooth.SurgicalGuideConfiguration.Drill.ReferenceColorSpecified == true)
                optionalProperties.HasDrillColors = true;

            if (tooth.SurgicalGuideConfiguration.DrillHandle != null)
                optionalProperties.HasDrillHandles = true;

            // Handle icons count only when the handle names an icon file and its ReferenceIcon is
            // loaded.
            if (tooth.SurgicalGuideConfiguration.DrillHandle != null && tooth.SurgicalGuideConfiguration.DrillHandle.ReferenceIconFilenameSpecified == true && tooth.SurgicalGuideConfiguration.DrillHandle.ReferenceIcon != null)
                optionalProperties.HasDrillHandleIcons = true;

            int toothNumber = tooth.ToothNumber;

            bool checkSignatureForImplant = ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(toothNumber, ToothPartType.CurrentlyPlanningImplant);

            // Signed libraries count if the implant library signature check passes or the sleeve
            // or kit is signed; the teeth passed in all have a sleeve, so Sleeve is set here.
            if (checkSignatureForImplant || tooth.SurgicalGuideConfiguration.Sleeve.IsSigned || tooth.SurgicalGuideConfiguration.SurgicalKitData.IsSigned)
                optionalProperties.HasSignedLibraries = true;

            // The "changed after import" flags are checked only for jaws that imported planning
            // data with precise registration.
            if (tooth.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault(false))
            {
                Sleeve sleeve = tooth.SurgicalGuideConfiguration.Sleeve;
                if (tooth.Jaw.SurgicalGuideData.HasImportedSleeveConfigurationChanged(sleeve, tooth))
                    optionalProperties.SurgicalGuideSleeveConfigurationWasChangedAfterImport = true;

                Kit kit = tooth.SurgicalGuideConfiguration.SurgicalKitData;
                if (tooth.Jaw.SurgicalGuideData.HasImportedKitConfigurationChanged(kit, tooth))
                    optionalProperties.SurgicalGuideKitConfigurationWasChangedAfterImport = true;

                DrillProtocol drillProtocol = tooth.SurgicalGuideConfiguration.DrillProtocol;
                if (tooth.Jaw.SurgicalGuideData.HasImportedDrillProtocolConfigurationChanged(drillProtocol, tooth))
                    optionalProperties.SurgicalGuideDrillProtocolWasChangedAfterImport = true;
            }

            // Three conditions must all hold: the application setting allows full drill sequences,
            // the constructor did not ask to skip them, and the tooth has a drill protocol.
            optionalProperties.HasDrillProtocol = ApplicationSettingsProviderImplantPlanning.Instance.SurgicalProtocolGenerateFullDrillSequencePagesIfPossible &&
                                                 !_skipFullDrillSequenceGeneration && tooth.SurgicalGuideConfiguration.DrillProtocol != null;

            _hasAtLeastOneDrillProtocolPage |= optionalProperties.HasDrillProtocol;
        }

       /// <summary>
       /// The order of the calls below matters: the common implant, sleeve and drill data is
       /// collected first, because the drill-protocol steps read fields such as ImplantPartName and
       /// SleeveModel from it for their error message.
       /// </summary>
       private async Task<SurgicalGuideProtocolInformationItem> CollectSurgicalProtocolInformationForTooth(Tooth tooth, bool collectDrillProtocolInformation = true)
       {
            try
            {
                // Returns null without touching any data when cancellation is already pending.
                if(_asyncAwaitHelper.CancellationPending)
                {
                    return null;
                }

                var item = new SurgicalGuideProtocolInformationItem();

                // Drill-protocol teeth also get the protocol's overview images and the per-step
                // previews.
                if (collectDrillProtocolInformation)
                {
                    await _asyncAwaitHelper.callFuncAsync(() =>
                    {
                        CollectCommonSurgicalGuideReportInformationForTooth(item, tooth);
                    });

                    await _asyncAwaitHelper.callFuncAsync(() =>
                    {
                        CollectCommonDrillProtocolInformationForImplantTooth(item, tooth);
                    });

                    await CollectDrillProtocolStepInformationForImplantTooth(item, tooth);
                    
                }
                else
                {
                    // Teeth without a drill sequence get only the implant, sleeve and drill
                    // columns.
                    await _asyncAwaitHelper.callFuncAsync(() =>
                    {
                        CollectCommonSurgicalGuideReportInformationForTooth(item, tooth);
                    });

                }

                return item;
            }
            catch (UserBreakException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Implant data must come first: CollectSleeveInformationForImplantTooth reads
        /// IsPlaceholderImplant, which the implant step sets.
        /// </summary>
        private void CollectCommonSurgicalGuideReportInformationForTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            CollectImplantInformationForImplantTooth(item, tooth);

            CollectSleeveInformationForImplantTooth(item, tooth);

            CollectDrillInformationForImplantTooth(item, tooth);
        }

        private void CollectImplantInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            // With a debugger attached, bad input throws; otherwise it returns and leaves the
            // item's implant fields at their defaults.
            if (item == null || tooth == null || (tooth[ToothPartType.CurrentlyPlanningImplant] == null && !(tooth[ToothPartType.CurrentlyPlanningImplant] is PlanningImplant)))
            {
                if (Debugger.IsAttached)
                    throw new Exception("No valid input data for collecting implant information! Dear developer: Why does this happens here?");
                else
                    return;
            }

            var implant = tooth[ToothPartType.CurrentlyPlanningImplant] as PlanningImplant;

            ImplantConfig implantConfig = tooth.ImplantConfigs.ImplantForImplantPlanningConfig;
            
            PartInfo partInfo = null;
            // Library part details come from the first part, in the language set in the
            // application settings.
            if (implant.LibraryPartInfo != null && implant.LibraryPartInfo.Parts != null && implant.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] != null)
            {
                partInfo = implant.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
            }

            item.ToothNumberForDisplay = tooth.ToothNumberForDisplay;
            item.ImplantModel = implant.Model;
            item.ImplantLengthForDisplay = ConvertDoubleToStringForReport(implant.LengthOfficial, "mm");
            item.ImplantBodyDiameterForDisplay = ConvertDoubleToStringForReport(implant.DiameterBodyOfficial, "mm");
            item.ImplantPlatformDiameterForDisplay = ConvertDoubleToStringForReport(implant.DiameterPlatformOfficial, "mm");
            item.IsPlaceholderImplant = implant.IsPlaceholderImplant;
            // Empty legal text is stored as null, which the legal-page code treats as absent.
            item.ImplantLegalInformation = string.IsNullOrEmpty(implantConfig.SelectedLibraryEntry.LegalInformation) == false ? implantConfig.SelectedLibraryEntry.LegalInformation : null;

            // A placeholder implant shows placeholder text for manufacturer and article number,
            // takes its signed state from the implant config rather than the library signature
            // check, and gets no drawing.
            if (item.IsPlaceholderImplant == true)
            {
                item.ImplantManufacturer = ConfigBase.Translation["SurgicalGuideReport.Placeholder.ImplantInformation.General"];
                item.ImplantArticleNumber = ConfigBase.Translation["SurgicalGuideReport.Placeholder.ImplantInformation.General"];
                item.ImplantWasSigned = implantConfig.IsSigned;
                item.ImplantSignedInfoText = item.ImplantWasSigned ? ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"] : ConfigBase.Translation["ImplantPlanningReport.UnsignedText"];
                item.ImplantDrawingImage = null;
            }
            else
            {
                // Missing part info or empty strings fall back to the translated "not available"
                // text.
                item.ImplantManufacturer = (partInfo == null || string.IsNullOrEmpty(partInfo.Manufacturer)) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : partInfo.Manufacturer;
                item.ImplantArticleNumber = (partInfo == null || string.IsNullOrEmpty(partInfo.PartNumber)) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : partInfo.PartNumber;
                
                item.ImplantComment = partInfo != null && partInfo.PartCommentSpecified ? partInfo.PartComment : null;
                item.ImplantPartName = partInfo != null && partInfo.PartNameSpecified ? partInfo.PartName : null;

                // The drawing goes through the shared protocol image creator, so this must run
                // after AddSurgicalProtocolPages has built it.
                item.ImplantWasSigned = ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(tooth.ToothNumber, ToothPartType.CurrentlyPlanningImplant); 
                item.ImplantSignedInfoText = item.ImplantWasSigned ? ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"] : ConfigBase.Translation["ImplantPlanningReport.UnsignedText"];
                item.ImplantDrawingImage = _imageCreator.GetOverviewImageForImplant(implant);
            }

            item.ImplantReferenceColor = implantConfig.SelectedReferenceColor;
        }

        private void CollectSleeveInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            // All listed parts must exist; with a debugger attached, missing ones throw, otherwise
            // the sleeve fields stay unset.
            if (item == null || tooth == null || tooth[ToothPartType.SurgicalGuideCurrentlyPlanningSleeve] == null || tooth[ToothPartType.CurrentlyPlanningImplant] == null || tooth.SurgicalGuideConfiguration == null || tooth.SurgicalGuideConfiguration.Sleeve == null)
            {
                if (Debugger.IsAttached)
                    throw new Exception("No valid input data for collecting sleeve information! Dear developer: Why does this happens here?");
                else
                    return;
            }


            var implant = tooth[ToothPartType.CurrentlyPlanningImplant];
            var sleeve = tooth[ToothPartType.SurgicalGuideCurrentlyPlanningSleeve];

            // Same rule as for the implant: first library part, application language.
            PartInfo partInfo = null;
            if (sleeve.LibraryPartInfo != null && sleeve.LibraryPartInfo.Parts != null && sleeve.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] != null)
            {
                partInfo = sleeve.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
            }

            Sleeve sleeveDesignConfig = tooth.SurgicalGuideConfiguration.Sleeve;

            item.SleeveModel = (partInfo == null || string.IsNullOrEmpty(partInfo.PartName)) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : partInfo.PartName;
            item.SleeveDisplayInformation = sleeveDesignConfig.DisplayInformationDescriptorForSelectedWithoutKeywords;
            item.SleeveManufacturer = (partInfo == null || string.IsNullOrEmpty(partInfo.Manufacturer)) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : partInfo.Manufacturer;
            // Legal text and comments are null when not specified, so they add no legal line.
            item.SleeveLegalInformation = (sleeveDesignConfig.LegalInformationSpecified == true) ? sleeveDesignConfig.LegalInformation : null;
            item.SleeveArticleNumber = (partInfo == null || string.IsNullOrEmpty(partInfo.PartNumber)) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : partInfo.PartNumber;
            item.SleeveHeightForDisplay = ConvertDoubleToStringForReport(sleeveDesignConfig.OfficialHeight, "mm");
            item.SleeveComment = partInfo != null && partInfo.PartCommentSpecified ? partInfo.PartComment : null;
            item.SleeveInnerDiameterForDisplay = ConvertDoubleToStringForReport(sleeveDesignConfig.OfficialInnerDiameter, "mm");
            item.IsGenericKitSelected = tooth.SurgicalGuideConfiguration.SurgicalKitData != null && tooth.SurgicalGuideConfiguration.SurgicalKitData.IsGenericKit;
            // Freely positioned sleeves have no fixed depth offset and get a drawing from a
            // different method.
            item.IsFreelyPositioned = sleeveDesignConfig.CanBePositionedFreely == true;

            // The depth offset is not shown for a freely placed sleeve; instead the "not
            // available" text is joined with a note about the manual offset.
            if (item.IsFreelyPositioned)
            {
                item.OffsetSleeveReferenceToImplantReferenceAndToImplantBoneLevelForDisplay = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] + " " + ConfigBase.Translation["DentalProcessorControls.SurgicalProtocolPage.ManualOffsetBetweenSleeveReferenceToImplantBoneLevel"];
            }
            else
            {
                //Get Depth values
                Vec3 implantPosition = tooth.ImplantConfigs.ImplantForImplantPlanningConfig.CalculateReferencePointForImplant(implant);
                // If the sleeve has no reference point in the current scene, the default Vec3
                // value is used for the distance.
                Vec3 referencePositionOfSleeve = sleeveDesignConfig.ReferencePointInCurrentScene.GetValueOrDefault();

                double distanceBetweenHandleReferenceAndImplantPosition = referencePositionOfSleeve.distanceTo(implantPosition);

                // Reads "to platform X mm / to bone level Y mm". A missing bone-level offset turns
                // Y into the "not available" text without a unit, since the conversion returns
                // only that text for null.
                item.OffsetSleeveReferenceToImplantReferenceAndToImplantBoneLevelForDisplay = ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveOffsetToPlatform"] +
                                                                                              ConvertDoubleToStringForReport(distanceBetweenHandleReferenceAndImplantPosition, "mm") +
                                                                                              " / " +
                                                                                              ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveOffsetToBoneLevel"] +
                                                                                              ConvertDoubleToStringForReport(sleeveDesignConfig.SleevePosition?.OffsetSleeveReferenceToImplantBoneLevel, "mm");
            }

            //Get Common parts
            item.SleeveWasSigned = sleeveDesignConfig.IsSigned;
            item.SleeveSignedInfoText = (sleeveDesignConfig.IsSigned == false) ? ConfigBase.Translation["ImplantPlanningReport.UnsignedText"] : ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"];

            // The apical-end distance is given only for a freely placed sleeve on a real implant,
            // with a warning text after the unit; a missing total height stores 0 but shows "not
            // available".
            if (item.IsFreelyPositioned == true && item.IsPlaceholderImplant == false)
            {
                item.SleeveReferenceToApicalImplantEnd = sleeveDesignConfig.TotalDrillHeightCalculated ?? 0;
                item.SleeveReferenceToApicalImplantEndForDisplay = ConvertDoubleToStringForReport(sleeveDesignConfig.TotalDrillHeightCalculated, "mm " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveReferencePointToApicalImplantEnd.Warning"]);
                item.SleeveDrawingImage = _imageCreator.GetOverviewImageForUniversalSleeve(implant, sleeve, item);
            }
            else
            {
                // In every other case the distance is 0 and "not available".
                item.SleeveReferenceToApicalImplantEnd = 0;
                item.SleeveReferenceToApicalImplantEndForDisplay = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
                item.SleeveDrawingImage = _imageCreator.GetOverviewImageForSleeve(implant, sleeve, item);
            }

            item.SleeveReferenceColor = sleeveDesignConfig.SleeveReferenceColor;
            // Stored per item as well as in the optional properties, so the page can mark this
            // tooth.
            item.HasChangedSleeveConfigurationAfterImport = tooth.Jaw.SurgicalGuideData.HasImportedSleeveConfigurationChanged(sleeveDesignConfig, tooth);
        }

        private void CollectDrillInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            if (item == null || tooth == null)
            {
                if (Debugger.IsAttached)
                    throw new Exception("No valid input data for drill information! Dear developer: Why does this happens here?");
                else
                    return;
            }

            // Either part can be missing; each lookup is guarded separately.
            ToothPart drillToothPart = tooth[ToothPartType.SurgicalGuideCurrentlyPlanningDrill];
            ToothPart drillHandleToothPart = tooth[ToothPartType.SurgicalGuideCurrentlyPlanningDrillHandle];

            PartInfo partInfo = null;
            PartInfo drillHandlePartInfo = null;
            if (drillToothPart != null && drillToothPart.LibraryPartInfo != null && drillToothPart.LibraryPartInfo.Parts != null && drillToothPart.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] != null)
            {
                partInfo = drillToothPart.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
            }
            if (drillHandleToothPart != null && drillHandleToothPart.LibraryPartInfo != null && drillHandleToothPart.LibraryPartInfo.Parts != null && drillHandleToothPart.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] != null)
            {
                drillHandlePartInfo = drillHandleToothPart.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
            }

            // Unlike the implant and sleeve, found part info is copied as is, so an empty
            // manufacturer or number stays empty; only missing part info gives "not available".
            item.DrillManufacturer = partInfo != null ? partInfo.Manufacturer : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            item.DrillArticleNumber = partInfo != null ? partInfo.PartNumber : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            item.DrillArticleName = partInfo != null ? partInfo.PartName : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            item.DrillComment = partInfo != null && partInfo.PartCommentSpecified == true ? partInfo.PartComment : null;

            // The guide configuration decides the drill details; without a drill the kit name
            // takes the drill's place.
            Drill drillConfig = tooth.SurgicalGuideConfiguration.Drill;
            DrillHandle drillHandleConfig = tooth.SurgicalGuideConfiguration.DrillHandle;

            if (drillConfig != null)
            {
                //Get Drill if selected
                item.DrillDisplayInformation = drillConfig.DisplayInformationDescriptorForSelectedWithoutKeywords;
                item.DrillLengthForDisplay = ConvertDoubleToStringForReport(drillConfig.DrillLength, "mm");
                item.DrillDiameterForDisplay = ConvertDoubleToStringForReport(drillConfig.DrillDiameter, "mm");
                item.DrillLegalInformation = (drillConfig.LegalInformationSpecified == true) ? drillConfig.LegalInformation : null;


                // The stored colour becomes a WPF brush only if one is specified; otherwise
                // DrillColor is null.
                if (drillConfig.ReferenceColorSpecified == true)
                {
                    var referenceColor = drillConfig.ReferenceColor.GetValueOrDefault();
                    SolidColorBrush colorBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(referenceColor.A, referenceColor.R, referenceColor.G, referenceColor.B));
                    // A frozen WPF brush can no longer change and can be read from threads other
                    // than the one that made it.
                    colorBrush.Freeze();
                    item.DrillColor = colorBrush;
                }
                else
                {
                    item.DrillColor = null;
                }

                //Get Drill handle from drill if it exits
                if (drillHandleConfig != null)
                {
                    item.DrillHandleDescription = (drillHandleConfig.HandleNameSpecified == true) ? drillHandleConfig.HandleName : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
                    item.DrillHandleOuterDiameterForDisplay = ConvertDoubleToStringForReport(drillHandleConfig.OfficialOuterDiameter, "mm");
                    item.DrillHandleInnerDiameterForDisplay = ConvertDoubleToStringForReport(drillHandleConfig.OfficialInnerDiameter, "mm");
                    item.DrillHandleDepthOffsetForDisplay = ConvertDoubleToStringForReport(drillHandleConfig.OfficialDepthOffset, "mm");
                    item.DrillHandleLegalInformation = drillHandleConfig.LegalInformationSpecified == true ? drillHandleConfig.LegalInformation : null;

                    // The icon is read through the UI-thread caller; if it is null it is still
                    // stored, and only a trace line is written.
                    if (drillHandleConfig.ReferenceIconFilenameSpecified)
                    {
                        System.Windows.Controls.Image drillHandleImg = _uIThreadCaller.CallInUIThread<System.Windows.Controls.Image>(() => drillHandleConfig.ReferenceIcon); 

                        if (drillHandleImg == null)
                            Trace.WriteLine("Skipped DrillHandle.ReferenceIcon because it was not loaded at the same time as the library.");

                        item.DrillHandleIcon = drillHandleImg;
                    }
                    // Handle details are filled only when a drill is selected; a handle without a
                    // drill leaves these fields empty.
                    item.DrillHandleComment = drillHandlePartInfo != null && drillHandlePartInfo.PartCommentSpecified == true ? drillHandlePartInfo.PartComment : null;
                }
            }
            else
            {
                //Take Parameters of place kit, because no drill is used in this case
                item.DrillDisplayInformation = tooth.SurgicalGuideConfiguration.SurgicalKitData.KitName;
                // Without a drill, length, diameter and colour have no value.
                item.DrillLengthForDisplay = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
                item.DrillDiameterForDisplay = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
                item.DrillColor = null;
            }

            //Get Kit configuration
            item.KitWasSigned = tooth.SurgicalGuideConfiguration.SurgicalKitData.IsSigned;
            item.KitSignedInfoText = (item.KitWasSigned == false) ? ConfigBase.Translation["ImplantPlanningReport.UnsignedText"] : ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"];
            // Kit fields are set for every tooth, whether or not a drill is selected.
            item.HasChangedKitConfigurationAfterImport = tooth.Jaw.SurgicalGuideData.HasImportedKitConfigurationChanged(tooth.SurgicalGuideConfiguration.SurgicalKitData, tooth);
        }

        /// <summary>
        /// Adds the protocol-level details and the overview images shared by all of a tooth's
        /// drill-sequence pages.
        /// </summary>
        private void CollectCommonDrillProtocolInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            DrillProtocol protocol = tooth.SurgicalGuideConfiguration.DrillProtocol;
            Sleeve sleeveDesignConfig = tooth.SurgicalGuideConfiguration.Sleeve;
            ImplantConfig implantConfig = tooth.ImplantConfigs.ImplantForImplantPlanningConfig;

            item.DrillProtocolInformation = protocol.DisplayInformationDescriptorForSelectedWithoutKeywords;
            item.DrillProtocolKitDescription = protocol.Kit.KitName;
            item.DrillProtocolManufacturer = protocol.Supplier;
            item.DrillProtocolWasSigned = protocol.IsSigned;
            item.DrillProtocolSignedText = item.DrillProtocolWasSigned ? ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"] : ConfigBase.Translation["ImplantPlanningReport.UnsignedText"];

            var implant = tooth[ToothPartType.CurrentlyPlanningImplant];
            var sleeve = tooth[ToothPartType.SurgicalGuideCurrentlyPlanningSleeve];

            // Both images go through the shared protocol image creator.
            item.ImplantOverviewDrawingImageForDrillProtocol = _imageCreator.GetImplantOverviewImageForDrillProtocol(implant);

            item.SleeveOverviewDrawingImageForDrillProtocol = _imageCreator.GetSleeveOverviewImageForDrillProtocol(implant, sleeve);
            
            // A new implant report image creator per tooth; its scenes are handed to
            // _drillProtocolScenes so InitializeAsync can dispose them.
            ImplantPlanningReportImageCreator implantReportImageCreator = new ImplantPlanningReportImageCreator(_jaw, _scene);

            // Cross sections are drawn only when the jaw has DICOM head scans; otherwise the
            // item's list is left as it was.
            if (_jaw.DicomHeadScans.Count > 0)
                item.ImplantCrossSectionImagesForDrillProtocol = implantReportImageCreator.GetCrossSectionImagesForImplant(implant as PlanningImplant, (int)CrossSectionView.Top).ToList();

            // Locked because several teeth run this at the same time and the list is shared.
            lock (_drillProtocolScenes)
            {
                _drillProtocolScenes.AddRange(implantReportImageCreator.ActiveScenes);
            }

            //Get Tag list from protocol
            item.DrillProtocolTags = protocol.TagList;

            //Get icon from suppliers, could be null if not existing
            item.DrillProtocolSupplierImage = protocol.Kit.SupplierIconSource;
            // Supplier icons may be null, as the comment above notes for the kit.
            item.SleeveSupplierImage = sleeveDesignConfig.SupplierIconSource;
            item.ImplantSupplierImage = implantConfig.SelectedLibraryEntry.SupplierIconSource;
        }

        /// <summary>
        /// Renders one preview per protocol step, running the steps as concurrent actions, then
        /// puts them back in step order. It returns without adding anything when the tooth has no
        /// drill protocol.
        /// </summary>
        private async Task CollectDrillProtocolStepInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            if (tooth == null || tooth.SurgicalGuideConfiguration == null || tooth.SurgicalGuideConfiguration.DrillProtocol == null)
                return;

            DrillProtocol protocol = tooth.SurgicalGuideConfiguration.DrillProtocol;
            Sleeve sleeve = tooth.SurgicalGuideConfiguration.Sleeve;
            ImplantConfig implantConfig = tooth.ImplantConfigs.ImplantForImplantPlanningConfig;

            // One deferred action per step, handed to the helper together after the loop.
            Action[] tasks = new Action[protocol.ProtocolSteps.Count];
            int taskIndex = 0;
            foreach (ProtocolStep pStep in protocol.ProtocolSteps)
            {
                // Captures this iteration's pStep; each foreach iteration has its own variable, so
                // every action renders its own step.
                void addStep()
                {
                    //process for every drill protocol step
                    Scene scene = _uIThreadCaller.CallInUIThread<Scene>(() =>
                    {
                        // A new scene per step, made through the UI-thread caller, so concurrent
                        // steps never draw into the same scene.
                        Scene newScene = new Scene(); 
                        newScene.Initialize();

                        return newScene;
                    });
                    // Saved for disposal at the end of InitializeAsync; locked because steps and
                    // teeth add at the same time.
                    lock (_drillProtocolScenes)
                    {
                        _drillProtocolScenes.Add(scene);
                    }
                    // A tooth with the same number on a new, separate Jaw, so the preview parts
                    // are placed outside the real jaw.
                    Tooth activeTooth = new Jaw(Application.Current.Dispatcher).GetOrCreateByNumber(tooth.ToothNumber);

                    // The shallow clone would share the tooth's DrillProtocol, so it is swapped
                    // for a deep copy; each step can then set its own CurrentProtocolStep without
                    // changing the tooth's protocol or another step's.
                    SurgicalGuideConfiguration currentConfig = tooth.SurgicalGuideConfiguration.CloneShallow();
                    currentConfig.DrillProtocol = currentConfig.DrillProtocol.CloneDeep() as DrillProtocol;
                    currentConfig.DrillProtocol.CurrentProtocolStep = pStep;

                    // Generates the implant and tools preview for this step into the step's own
                    // scene; the implant is copied rather than reloaded and shown only when the
                    // step names an implant driver.
                    var p = new ImplantAndToolsPreviewService {
                        GuideComponents = currentConfig,
                        Implant = implantConfig,
                        DefaultToFirstDrillIfUniversalSleeve = false,
                        CopyImplantInsteadOfReloading = true, 
                        TargetAxisForHandle = Vec3.AxisY
                        , ShowImplant = pStep.ImplantDriverIdentifierSpecified
                    }.GeneratePreview(scene, activeTooth, true);

                    // A failed preview stops the whole report: the exception lists kit, implant
                    // part name, sleeve model and every error message, and also passes the first
                    // error along.
                    if (!p.Success)
                    {
                        throw new SurgicalGuideOutputManager.DrillProtocolGenerationFailedException($"Drill protocol preview generation failed.\nProtocol Information:\n" +
                                                                                                        $"Kit: {item.DrillProtocolKitDescription}\n" +
                                                                                                        $"Implant: {item.ImplantPartName}\n" +
                                                                                                        $"Sleeve: {item.SleeveModel}" +
                                                                                                        "\n\nMessages:\n" +
                                                                                                        p.Errors.Aggregate(string.Empty, (all, e) => all += e.Message + "\n"),
                                                                                                        p.Errors.FirstOrDefault());
                    }

                    DrillProtocolStepInformationItem step = new DrillProtocolStepInformationItem();
                    // The step's place in the sequence is used as its Id, for the sleeve colour
                    // rule and for the first/last checks.
                    uint stepNumber = pStep.StepPlaceInChronology;

                    //Add sleeve color to every 6th step except first and final (result = every 7th step, beginning of new tooth plus every 6th)
                    if (sleeve.SleeveReferenceColorSpecified && ((stepNumber - 1) % 6) == 0)
                    {
                        // Steps 1, 7, 13, 19… get the sleeve colour, except the final step unless
                        // it is step 1. With 13 steps, steps 1 and 7 are coloured and 13 is not. A
                        // step number 0 wraps to 4294967295 in unsigned maths, leaves remainder 3,
                        // and gets no colour.
                        if (stepNumber != (uint)protocol.ProtocolSteps.Count || stepNumber == 1)
                            step.SleeveColor = ColorUtil.ToWPFColor(sleeve.SleeveReferenceColor.Value);
                    }


                    step.Id = stepNumber;
                    step.Comment = pStep.Comment;
                    // Both lists are filled from the step's parts below; null parts are skipped.
                    step.ToolSizes = new List<ToolSize>();

                    step.ToolDescriptionWithIcons = new List<ToolDescriptionWithIcon>();
                    foreach (ISurgicalKitComponent part in pStep.Parts)
                    {
                        if (part != null)
                        {
                            step.AddToolSize(part);
                            step.AssignColor(part);
                            step.AddToolDescriptionWithIcon(part, activeTooth);

                            // Only step 1 can be marked as the tissue-punch opening step.
                            if (stepNumber == 1 && (part as TissuePunch) != null)
                                step.IsFirstStepWithTissuePunch = true;

                            var drill = part as DrillHandle;
                            // A drill handle with a depth offset gives text like "+2 mm"; one
                            // without an offset gives an empty string.
                            if (drill != null)
                                step.DrillHandleDepthOffset = drill.DepthOffsetSpecified ? ("+" + drill.DepthOffset.Value.ToString() + " mm") : "";

                            // An implant-driver step shows the implant's reference colour and, if
                            // it is the final step, is flagged as the last driver step.
                            if (part is ImplantDriver)
                            {
                                step.ImplantColor = ColorUtil.ToWPFColor(implantConfig.SelectedReferenceColor);
                                if (stepNumber == (uint)protocol.ProtocolSteps.Count)
                                {
                                    step.IsLastStepWithImplantDriver = true;
                                }
                            }
                        }
                    }

                    // Marks the step the protocol names as its last drilling step.
                    step.IsLastDrillStep = protocol.LastDrillingStep == pStep;
                    // The drawing is made from the separate tooth, which already holds this step's
                    // preview.
                    step.DrawingImage = _imageCreator.GetOverviewImageForProtocolStep(activeTooth, step);

                    // The shared list is locked because the step actions add to it at the same
                    // time.
                    lock (item.DrillProtocolStepInformationItems)
                    {
                        item.DrillProtocolStepInformationItems.Add(step);
                    }
                }

                tasks[taskIndex++] = addStep;
            }

            // Every step action has finished past this line, so the list is complete.
            await _asyncAwaitHelper.callFuncAsyncMultiple(tasks);

            // Replaced by a list sorted by Id, since concurrent steps are added in finishing
            // order.
            item.DrillProtocolStepInformationItems = item.DrillProtocolStepInformationItems.OrderBy(i => i.Id).ToList();

            // A protocol with exactly one step marks it as single.
            if (item.DrillProtocolStepInformationItems.Count == 1)
            {
                item.DrillProtocolStepInformationItems[0].IsSingleStep = true;
            }
        }

        /// <summary>
        /// Null or NaN gives the translated "not available" text alone, with no unit. Other values
        /// are rounded to the configured length precision and printed in invariant culture: 3.14159
        /// with precision 2 and unit "mm" gives "3.14 mm". Math.Round rounds a midpoint to the even
        /// digit, so 4.25 at precision 1 gives "4.2".
        /// </summary>
        public static string ConvertDoubleToStringForReport(double? value, string units = "")
        {
            if (value.HasValue == false || Double.IsNaN(value.Value))
            {
                return ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            }

            // Invariant culture always prints a dot as decimal separator, whatever the user's
            // locale; a null or empty unit adds nothing.
            return Math.Round(value.Value, Config.ApplicationSettings.ImplantPlanningLibraryLengthDecimalPrecision).ToString(NumberFormatInfo.InvariantInfo) + (string.IsNullOrEmpty(units) == true ? "" : (" " + units));
        }

        #region Generic Library Functions
        /// <summary>
        /// Returns null for a null step or an unspecified identifier. If the identifier is given
        /// but not found, this throws only with a debugger attached and otherwise returns null.
        /// </summary>
        private TissuePunch GetTissuePunchFromProtocolStepByIdentifier(ProtocolStep step)
        {
            if (step == null || step.TissuePunchIdentifierSpecified == false)
                return null;

            // Rebuilt from the kit library if the field was set to null; the other three lookups
            // do the same for their libraries.
            if (_genericTissuePunchLibrary == null) _genericTissuePunchLibrary = new TissuePunchLibrary(Config.KitLibrary);

            TissuePunch foundItem = _genericTissuePunchLibrary.GetLibraryItemFromIdentifier(step.TissuePunchIdentifier) as TissuePunch;

            if (string.IsNullOrEmpty(step.TissuePunchIdentifier) == false && foundItem == null && Debugger.IsAttached == true)
                throw new Exception("No valid tissue punch found for existing tissue punch identifier!");

            return foundItem;
        }

        /// <summary>
        /// Same rules as the tissue-punch lookup, using the drill identifier and library.
        /// </summary>
        private Drill GetDrillFromProtocolStepByIdentifier(ProtocolStep step)
        {
            if (step == null || step.DrillIdentifierSpecified == false)
                return null;

            if (_genericDrillLibrary == null) _genericDrillLibrary = new DrillLibrary(Config.KitLibrary);

            Drill foundItem = _genericDrillLibrary.GetLibraryItemFromIdentifier(step.DrillIdentifier) as Drill;

            if (string.IsNullOrEmpty(step.DrillIdentifier) == false && foundItem == null && Debugger.IsAttached == true)
                throw new Exception("No valid drill found for existing drill identifier!");

            return foundItem;
        }

        /// <summary>
        /// Same rules, using the drill-handle identifier and library.
        /// </summary>
        private DrillHandle GetDrillHandleFromProtocolStepByIdentifier(ProtocolStep step)
        {
            if (step == null || step.DrillHandleIdentifierSpecified == false)
                return null;

            if (_genericDrillHandleLibrary == null) _genericDrillHandleLibrary = new DrillHandleLibrary(Config.KitLibrary);

            DrillHandle foundItem = _genericDrillHandleLibrary.GetLibraryItemFromIdentifier(step.DrillHandleIdentifier) as DrillHandle;

            if (string.IsNullOrEmpty(step.DrillHandleIdentifier) == false && foundItem == null && Debugger.IsAttached == true)
                throw new Exception("No valid drill handle found for existing drill handle identifier!");

            return foundItem;
        }

        /// <summary>
        /// Same rules, using the implant-driver identifier and library.
        /// </summary>
        private ImplantDriver GetImplantDriverFromProtocolStepByIdentifier(ProtocolStep step)
        {
            if (step == null || step.ImplantDriverIdentifierSpecified == false)
                return null;

            if (_genericImplantDriverLibrary == null) _genericImplantDriverLibrary = new ImplantDriverLibrary(Config.KitLibrary);

            ImplantDriver foundItem = _genericImplantDriverLibrary.GetLibraryItemFromIdentifier(step.ImplantDriverIdentifier) as ImplantDriver;

            if (string.IsNullOrEmpty(step.ImplantDriverIdentifier) == false && foundItem == null && Debugger.IsAttached == true)
                throw new Exception("No valid implant driver found for existing implant driver identifier!");
            return foundItem;
        }
        #endregion Generic Library Functions
        #endregion Public Methods
    }
}
