/*
 * Builds the surgical guide PDF report for one jaw object and fills the inherited page list in a
 * fixed order: cover, an empty content page, merged guide overviews, per-tooth surgical protocols,
 * an optional anchor pin overview, legal information, screenshots, the disclaimer and finally the
 * table of contents. Each section records its 1-based page numbers in _tableOfContents at the
 * moment its pages are appended. Protocol data is collected per tooth in parallel thread-pool
 * tasks that render images in pooled offscreen scenes. Those tasks also fill the legal-information
 * queues and the drill-protocol flag, which later sections read.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.ImplantPlanning;
using DentalData.LibraryPartInfoNS;
using DentalData.LibraryServices;
using DentalData.SurgicalGuide;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageContent;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility;
using DentalHelperLib.PlanningReport;
using DentalHelperLib.PlanningReport.Interfaces;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
    /// <summary>
    /// Report for the surgical guide workflow. After construction, InitializeAsync must be awaited
    /// once to produce the pages, because all rendering happens there.
    /// </summary>
    public class SurgicalGuideReport : PlanningReport.PlanningReport
    {
        #region private members

        /// <summary>
        /// Source of teeth, parts, guide layers, screenshots and the planning and guide flags that
        /// the report reads.
        /// </summary>
        private Jaw _jaw;
        private Scene _scene;
        /// <summary>
        /// Replaced between phases: overview pages use a 105 x 105 creator, protocol pages use one
        /// sized from the page resource, and it is set to null in between. Every Collect method
        /// that draws images relies on the protocol-phase instance.
        /// </summary>
        private SurgicalGuideReportProtocolImageCreator _imageCreator;
        private ImplantPlanningReportImageCreator _implantReportImageCreator;
        private string _title;
        private DateTime _timeStamp;
        private bool _skipFullDrillSequenceGeneration;
        /// <summary>
        /// Set by HasOptionalPropertiesForSelectedTeeth when any tooth gets full drill sequence
        /// pages, and passed to the disclaimer page, which is therefore built after the protocol
        /// pages.
        /// </summary>
        private bool _hasAtLeastOneDrillProtocolPage;
        /// <summary>
        /// The three queues hold one list of (label, text) rows per tooth or pin.
        /// AddSurgicalProtocolPages fills them and AddLegalInformationPages empties them, so their
        /// order is the order of the legal pages.
        /// </summary>
        private Queue<List<Tuple<string, string>>> _legalInfosImplants = new Queue<List<Tuple<string, string>>>();
        private Queue<List<Tuple<string, string>>> _legalInfosSleeves = new Queue<List<Tuple<string, string>>>();
        private Queue<List<Tuple<string, string>>> _legalInfosAnchorPins = new Queue<List<Tuple<string, string>>>();
        /// <summary>
        /// Soft limit for the summed label and text length on one legal page. A page keeps taking
        /// entries until it reaches this value, so it can end up longer.
        /// </summary>
        private int pageBreakAfterNrOfChars = 5000;
        /// <summary>
        /// Jaw selection copied from the guide design information in the constructor. It filters
        /// which merged guides, protocol teeth and anchor pins appear in the report.
        /// </summary>
        private JawType _jawTypeForReport = JawType.BothJaws;
        /// <summary>
        /// Set in InitializeAsync to a manager whose lifetime ends when that method returns. Every
        /// pooled-scene use must therefore happen while InitializeAsync is still running.
        /// </summary>
        private OffscreenScenesManager _offscreenScenesManager;

        /// <summary>
        /// Produces a disposable object per pooled scene. The protocol step tasks wrap each
        /// borrowed scene in a using block so that the scene goes back to the pool even when
        /// rendering throws.
        /// </summary>
        private Func<Scene, OffscreenSceneReturner> _offscreenSceneReturnerFactory;

        public bool Abort { get; set; }

        private Func<Scene, OffscreenSceneReturner> OffscreenSceneReturnerFactory
        {
            get { return _offscreenSceneReturnerFactory; }
        }

        /// <summary>
        /// Eagerly created here and also re-created lazily by the
        /// Get...FromProtocolStepByIdentifier methods if they were ever set to null.
        /// </summary>
        private TissuePunchLibrary _genericTissuePunchLibrary = new TissuePunchLibrary(Config.KitLibrary);
        private DrillLibrary _genericDrillLibrary = new DrillLibrary(Config.KitLibrary);
        private DrillHandleLibrary _genericDrillHandleLibrary = new DrillHandleLibrary(Config.KitLibrary);
        private ImplantDriverLibrary _genericImplantDriverLibrary = new ImplantDriverLibrary(Config.KitLibrary);

        /// <summary>
        /// Top-level table of contents entries, numbered "n." from the current count when each
        /// section is added. CreateTableOfContents turns them into the index page at the end.
        /// </summary>
        private List<IndexPageItem> _tableOfContents = new List<IndexPageItem>();
        #endregion

        /// <summary>
        /// Stores the inputs only. No page is produced until InitializeAsync runs.
        /// </summary>
        public SurgicalGuideReport(Jaw jaw, Scene scene, string title, string additionalProjectInformation, DateTime timestamp, bool skipFullDrillSequenceGeneration, [CanBeNull] AsyncOperationWatchDog watchDog)
  : base(jaw, title, additionalProjectInformation, watchDog)
        {
    _jaw = jaw;
      _jawTypeForReport = _jaw.SurgicalGuideData.SurgicalGuideDesignInformation.AvailableJaw;
    
      // Keeps only screenshots whose ExportTargets flags include the Report bit. Other targets may
      // be set as well; for example, a screenshot marked for both report and another target still
      // passes.
      Screenshots = _jaw.ScreenshotsData.Screenshots.Where(static info => (info.ExportTargets & ScreenshotUsageOptions.Report) == ScreenshotUsageOptions.Report).ToList();
      _scene = scene;
      _skipFullDrillSequenceGeneration = skipFullDrillSequenceGeneration;
      Abort = false;
      _title = title;
      _timeStamp = timestamp;
    }

        public async Task InitializeAsync()
        {
            // Erstelle OffscreenScenesManager erst hier, damit der Dispatcher garantiert initialisiert ist
            using var offscreenScenesManager = new OffscreenScenesManager(ApplicationSettingsProviderImplantPlanning.Instance.OffscreenScenesPoolSize, _scene, Application.Current.Dispatcher, WatchDog);

            // The using declaration disposes the manager when InitializeAsync completes, so the
            // field and factory must not be used to borrow scenes afterwards.
            _offscreenScenesManager = offscreenScenesManager;
            _offscreenSceneReturnerFactory = offscreenScenesManager.GetReturnerFactory();

            AddCoverPage(_title, _timeStamp);

            // Added second, before any section records a page number, so every number stored in
            // _tableOfContents already counts this page.
            IReportPage page = new ReportContentPage();
            AddPage(page);

            await AddMergedGuidesOverviewPages();

            await AddSurgicalProtocolPages();
            
            // The anchor pin overview needs its own image creator and only appears when at least
            // one anchor pin exists. The shared helper adds its own table of contents entry.
            if (ImplantPlanningHelper.AnchorPins.Any())
            {
                _implantReportImageCreator = new ImplantPlanningReportImageCreator(_jaw, _scene, _offscreenScenesManager);
                await ImplantPlanningReport.ImplantPlanningReport.AddAnchorPinOverviewPage(_implantReportImageCreator, this, _tableOfContents, _jawTypeForReport);
            }
                        
            AddLegalInformationPages();

            // Page numbers are 1-based. With 12 pages already present, the first screenshot page
            // is page 13.
            int firstScreenshotPageNumber = pages.Count + 1;
            AddScreenshotPages();

            // The screenshot section only gets an index entry when screenshots exist, and it
            // reuses the number captured before AddScreenshotPages appended them.
            if (Screenshots.Count > 0)
            {
                _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1) + ". " + ConfigBase.Translation["ImplantPlanningReport.ScreenshotPageHeader"], firstScreenshotPageNumber, new List<IndexPageItem>()));
            }

            // at the end the disclaimer page is always added
            AddDisclaimerPage();

            //now let's add the table of contents page
            //the position of this page is important, so that the indexing of the previously added pages still fits
            ImplantPlanningReport.ImplantPlanningReport.CreateTableOfContents(_tableOfContents, this);

            foreach (var reportPage in pages)
            {
                // A null ErrorReportingExceptionOccured counts as false, so only an explicit true
                // marks every page.
                reportPage.ErrorOccurredDuringPlanning = _jaw.ErrorReportingExceptionOccured is true;
            }
        }

        /// <summary>
        /// Fills the cover page. Missing patient name, date of birth and practice name are replaced
        /// by the translated not-available text.
        /// </summary>
        private void AddCoverPage(string reportName, DateTime timestamp)
        {
            IReportPage cp = new SurgicalGuideReportCoverPage();
            AddPage(cp);
            cp.Title = reportName;
            cp.Date = timestamp.ToShortDateString();
            cp.PatientName = !string.IsNullOrEmpty(PatientName) ? PatientName : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            cp.ProjectName = ProjectName;
            cp.PracticeName = PracticeName;
            // Safe to cast here because cp was created as a SurgicalGuideReportCoverPage two
            // statements earlier.
            SurgicalGuideReportCoverPage cover = cp as SurgicalGuideReportCoverPage;

            if (_jaw.PatientDateOfBirth != null)
                cover.DateOfBirth = _jaw.PatientDateOfBirth.Value.Date.ToShortDateString();
            else
                cover.DateOfBirth = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];

            if (string.IsNullOrEmpty(cover.PracticeName))
                cover.PracticeName = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
        }

        /// <summary>
        /// Adds one overview page for a single-jaw report, or two pages (lower jaw, then upper jaw)
        /// grouped under one parent entry when the report covers both jaws.
        /// </summary>
        private async Task AddMergedGuidesOverviewPages()
        {
            int imgWidth = 105;
            int imgHeight = 105;
            // The font is taken from the cover page already in the list, so AddCoverPage must run
            // first; First() throws otherwise.
            _imageCreator = new SurgicalGuideReportProtocolImageCreator(_jaw, _scene, imgWidth, imgHeight, pages.OfType<SurgicalGuideReportCoverPage>().First().FontFamily, _offscreenScenesManager);

            if (_jawTypeForReport == JawType.BothJaws)
            {
                var tableOfContentsChildren = new List<IndexPageItem>();

                // Child captions use the parent number that is about to be assigned. With two
                // existing entries they read "3.1" for the lower jaw and "3.2" for the upper jaw.
                var mandibularPage = await AddMergedGuideOverviewPage(JawType.LowerJaw);
                tableOfContentsChildren.Add(new IndexPageItem($"{_tableOfContents.Count + 1}.1 {ConfigBase.Translation["LowerJaw"]}", pages.IndexOf(mandibularPage) + 1, new List<IndexPageItem>()));

                var maxillaryPage = await AddMergedGuideOverviewPage(JawType.UpperJaw);
                tableOfContentsChildren.Add(new IndexPageItem($"{_tableOfContents.Count + 1}.2 {ConfigBase.Translation["UpperJaw"]}", pages.IndexOf(mandibularPage) + 1, new List<IndexPageItem>())); // since the second one is appended directly after the first one, we count to the first page here

                // The parent entry points to the page number of its first child, the lower jaw
                // page.
                _tableOfContents.Add(new IndexPageItem($"{_tableOfContents.Count + 1}. {ConfigBase.Translation["SurgicalGuideReport.SurgicalGuideReportMergedGuidesOverviewPage.Title"]}", tableOfContentsChildren[0].PageNumber, tableOfContentsChildren));
            }
            else
            {
                var overviewPage = await AddMergedGuideOverviewPage(_jawTypeForReport);
                // For a single jaw the parent gets no children and its caption is suffixed with
                // the translated jaw name.
                _tableOfContents.Add(new IndexPageItem($"{_tableOfContents.Count + 1}. {ConfigBase.Translation["SurgicalGuideReport.SurgicalGuideReportMergedGuidesOverviewPage.Title"]} {(_jawTypeForReport == JawType.LowerJaw ? ConfigBase.Translation["LowerJaw"] : ConfigBase.Translation["UpperJaw"])}", pages.IndexOf(overviewPage) + 1, new List<IndexPageItem>()));
            }
            _imageCreator = null; // free
        }

        /// <summary>
        /// Splits the jaw's merged guides into standalone guides, one base guide and the stacked
        /// guides above it, then adds a page showing them.
        /// </summary>
        private async Task<ReportContentPage> AddMergedGuideOverviewPage(JawType jawType)
        {
            (IEnumerable<MergedGuideOverviewInfo> standaloneGuideInfos, MergedGuideOverviewInfo baseGuideInfo, IEnumerable<MergedGuideOverviewInfo> stackedGuideInfos)
                = await Task.Run(() => (GetMergedGuideOverviewInfos(layer => layer.JawType == jawType && layer.IsStandaloneGuide, part => part.JawType == jawType),
                    GetMergedGuideOverviewInfos(layer => layer.JawType == jawType && layer.IsBaseLayer).FirstOrDefault(),
                    GetMergedGuideOverviewInfos(layer => layer.JawType == jawType && layer.IsUsedAsStackableLayer && !layer.IsBaseLayer)));

            //normally, the last guide must be base guide, because otherwise it cannot produce a fitting base
            if (baseGuideInfo != null && !stackedGuideInfos.Any()) 
            {
                (standaloneGuideInfos, baseGuideInfo, stackedGuideInfos) =
                    ([.. standaloneGuideInfos.Append(baseGuideInfo).OrderBy(static info => info.Order)], null, stackedGuideInfos);
            }
            SurgicalGuideReportMergedGuidesOverviewPage surgicalGuideReportMergedGuidesOverviewPage = new()
            {
                JawTypeForThisPage = jawType,
                StandaloneGuideInfos = standaloneGuideInfos.ToList(),
                BaseGuideInfo = baseGuideInfo,
                StackedGuideInfos = stackedGuideInfos.ToList(),
            };

            ReportContentPage stackGuideReport = new ReportContentPage(surgicalGuideReportMergedGuidesOverviewPage);
            stackGuideReport.SetContent(surgicalGuideReportMergedGuidesOverviewPage);
            AddPage(stackGuideReport);
            return stackGuideReport;
        }

        /// <summary>
        /// Maps matching guide layers to overview infos sorted by Order. When partPredicate is
        /// given, as only for the standalone query, it appends merged guide parts that belong to no
        /// layer, sorted separately.
        /// </summary>
        private IEnumerable<MergedGuideOverviewInfo> GetMergedGuideOverviewInfos(Func<SurgicalGuideLayerInformation, bool> layerPredicate, Func<ToothPart, bool>? partPredicate = null)
        {
            IEnumerable<MergedGuideOverviewInfo> guideInfos = _jaw.SurgicalGuideData.AllSurgicalGuideLayers
                    .Where(layerPredicate)
                    .Select(GetMergedGuideOverviewInfo)
                    .Where(static info => info != null)
                    .OrderBy(static info => info!.Order); // ! needed because of the where clause above
            if (partPredicate != null)
            {
                // this part is needed for backward compatibility with old jaws that do not have the Stackable Layer Configuration yet
                var oldGuideDrawn = _jaw.AllPartsOfTypes(ToothPartTypeCollection.SurgicalGuideMergedParts)
                    .Where(guide => !_jaw.SurgicalGuideData.AllSurgicalGuideLayers.Select(static layer => layer.MergedSurgicalGuide).Contains(guide))
                    .Where(partPredicate)
                    .Select(GetMergedGuideOverviewInfoForOldGuide)
                    .OrderBy(static i => i.Order);
                
                // Old guides come after all layer guides whatever their Order, because the two
                // sorted sequences are concatenated, not merged.
                guideInfos = guideInfos.Concat(oldGuideDrawn);
            }
            return guideInfos;
            
        }

        /// <summary>
        /// Returns null when the layer has no merged guide; the caller filters those out. Otherwise
        /// it collects the extra parts to draw with the guide and assigns its sort order.
        /// </summary>
        private MergedGuideOverviewInfo? GetMergedGuideOverviewInfo(SurgicalGuideLayerInformation layer)
        {
            if (!layer.IsMergedSurgicalGuideAvailable)
                return null;

            var containedParts = layer.GetContainedParts();
            var parts = new List<ToothPart>();
            foreach (var part in containedParts)
            {
                // A fixation pin placeholder on a tooth that also carries an implant and a sleeve
                // placeholder is drawn as that tooth's sleeve instead.
                if (part.PartType == ToothPartType.PlaceholderFixationPinOrScrewWithPreciseReferencePoint && part.Tooth is not null && part.Tooth.ContainsPartType(ToothPartType.PlaceholderImplant) &&
                    part.Tooth.ContainsPartType(ToothPartType.PlaceholderSleeve))
                {
                    parts.Add(part.Tooth.GetPartByType(ToothPartType.PlaceholderSleeve)!);
                }
                else if (part.PartType is ToothPartType.PlaceholderAnchorScrewReferencePointsMarkers)
                {
                    // For an anchor screw marker, the pilot drill of each anchor pin whose
                    // associated marker is this exact part is drawn. Pins without a pilot drill
                    // add nothing.
                    foreach (var curPart in _jaw.AllPartsOfType(ToothPartType.AnchorPin))
                    {
                        if (curPart is not AnchorPin anchor)
                        {
                            continue;
                        }

                        if (anchor.GetAssociatedPartOfType(ToothPartType.PlaceholderAnchorScrewReferencePointsMarkers) != part)
                        {
                            continue;
                        }

                        ToothPart? pilotDrill = anchor.GetAssociatedPartOfType(ToothPartType.PlaceholderPilotDrillForAnchorScrew);

                        if (pilotDrill is not null)
                        {
                            parts.Add(pilotDrill);
                        }
                    }
                }
            }
            var allPartIdentifierNamesFromTeeth = containedParts.Select(p => p.PartType).ToList();

            return new MergedGuideOverviewInfo
            {
                Caption = layer.Name,
                DrawingImage = _imageCreator.GetOverviewImageForSurgicalGuide(layer.MergedSurgicalGuide, parts, layer.IsBaseLayer || layer.IsUsedAsStackableLayer),
                MergedGuide = layer.MergedSurgicalGuide,
                Order = layer.HasAnyFixationGuideDesignedPart() ? 0 : allPartIdentifierNamesFromTeeth.Contains(ToothPartType.JawRegistrationScanTracking) ? 1 : layer.HasAnyProstheticDesignedPart() ? 3 : 2
            };
        }

        /// <summary>
        /// Builds an overview info for a merged part without a layer. It throws if the part is not
        /// a merged guide type or if some layer already references it.
        /// </summary>
        private MergedGuideOverviewInfo GetMergedGuideOverviewInfoForOldGuide(ToothPart guide)
        {
            if (!ToothPartTypeCollection.SurgicalGuideMergedParts.Contains(guide.PartType) || _jaw.SurgicalGuideData.AllSurgicalGuideLayers.Select(static layer => layer.MergedSurgicalGuide).Contains(guide))
            {
                throw new ArgumentException("Passed part should be either MergedSurgicalGuide or MergedFixationGuide and should not be present in any of the surgical guide layers");
            }
            // Only MergedSurgicalGuide counts as a surgical guide here; any other merged type is
            // captioned and drawn as a fixation guide and sorted before it.
            bool isSurgicalGuide = guide.PartType == ToothPartType.MergedSurgicalGuide;
            var additionalPartsType = isSurgicalGuide
                ? ToothPartTypeCollection.SurgicalGuideOverviewImageAdditionalToothParts
                : ToothPartTypeCollection.FixationGuideOverviewImageAdditionalToothParts;
            var additionalParts = _jaw.AllPartsOfTypes(additionalPartsType, guide.JawType == JawType.UpperJaw);

            return new MergedGuideOverviewInfo
            {
                Caption = ConfigBase.Translation[isSurgicalGuide ? "SurgicalGuideReport.OverviewImageCaption.SurgicalGuide" : "SurgicalGuideReport.OverviewImageCaption.FixationGuide"],
                DrawingImage = _imageCreator.GetOverviewImageForSurgicalGuide(guide, additionalParts, false),
                MergedGuide = guide,
                Order = isSurgicalGuide ? 1 : 0
            };
        }

        /// <summary>
        /// Builds one page group per tooth with a sleeve, in jaw order, queues the legal texts for
        /// those teeth and matching anchor pins, and adds the protocol section entry.
        /// </summary>
        private async Task AddSurgicalProtocolPages()
        {
            List<IndexPageItem> tableOfContentsChildren = new List<IndexPageItem>();
            string patientName = !string.IsNullOrEmpty(PatientName) ? PatientName : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            IReportPage page = null;
            // A tooth qualifies only when it has a configured sleeve. For a single-jaw report it
            // must also be on that jaw, and a null IsUpper or IsLower excludes it.
            List<Tooth> protocolTeeth = _jaw.Teeth.Where(t => {
                if (t.SurgicalGuideConfiguration?.Sleeve is null)
                {
                    return false;
                }
                if (_jawTypeForReport == JawType.BothJaws)
                {
                    return true;
                }

                return (_jawTypeForReport == JawType.UpperJaw && t.IsUpper == true) ||
                       (_jawTypeForReport == JawType.LowerJaw && t.IsLower == true);
            }).ToList();
            SurgicalGuideReportProtocolPageContent pageContent = new SurgicalGuideReportProtocolPageContent();
            List<SurgicalGuideReportProtocolStepsOverviewPage> pageContents = new List<SurgicalGuideReportProtocolStepsOverviewPage>();
            var imageRowHeight = (GridLength)pageContent.TryFindResource("imageRowHeight");
            var imageWidth = 79;
            // Converts the resource row height into the creator's image height and truncates it.
            // For example, a row height of 378 gives (int)(378 * 0.26458) = 100.
            var imageHeight = (int)(imageRowHeight.Value * 0.26458);
            _imageCreator = new SurgicalGuideReportProtocolImageCreator(_jaw, _scene, imageWidth, imageHeight, pageContent.FontFamily, _offscreenScenesManager);

            ConcurrentBag<(Tooth tooth, OptionalPropertiesForReport optionalProperties, SurgicalGuideProtocolInformationItem item)> itemsBag = new();

            Task[] toothTasks = new Task[protocolTeeth.Count];
            int tIndex = 0;

            foreach (Tooth tooth in protocolTeeth)
            {
                // Each tooth is collected on its own task. A UserBreakException or generation
                // failure in any task surfaces from Task.WhenAll.
                toothTasks[tIndex++] = Task.Run(async () =>
                {
                    OptionalPropertiesForReport optionalProperties = new OptionalPropertiesForReport();
                    HasOptionalPropertiesForSelectedTeeth(tooth, optionalProperties);
                    SurgicalGuideProtocolInformationItem item = await CollectSurgicalProtocolInformationForTooth(tooth, optionalProperties.HasDrillProtocol);
                    itemsBag.Add((tooth, optionalProperties, item));
                });
            }

            await Task.WhenAll(toothTasks);

            // ConcurrentBag has no defined order, so results are sorted along the jaw before any
            // page is added; page numbers and captions follow this order.
            var orderedItems = itemsBag
                .OrderBy(i => i.tooth, Comparer<Tooth>.Create((x, y) => ToothSorter.SortTeethAlongJawCompare(x, y)))
                .ToList();

            // Sub-index shared by all pages of the section. With two existing top-level entries,
            // captions run "3.1", "3.2" and so on, one per page, including each extra drill
            // protocol page.
            var tempIndexForPageCaption = 1;

            foreach (var (tooth, optionalProperties, item) in orderedItems)
            {
                pageContents.Clear();
                pageContent = null;

                // Without a full drill sequence each tooth gets a single one-column protocol page,
                // which is filled at the end of the loop body.
                if (!optionalProperties.HasDrillProtocol)
                {
                    pageContent = new SurgicalGuideReportProtocolPageContent();
                    pageContent.AddRowSectionsAndRowHeaders(1, optionalProperties);
                    page = new ReportContentPage(pageContent);
                    page.SetContent(pageContent);
                    AddPage(page, false);
                    var caption = $"{_tableOfContents.Count + 1}.{tempIndexForPageCaption} {ConfigBase.Translation["Tooth"]} {tooth.ToothNumberForDisplay}";
                    tempIndexForPageCaption++;
                    tableOfContentsChildren.Add(new IndexPageItem(caption, pages.IndexOf(page) + 1, new List<IndexPageItem>()));
                }
                else
                {
                    DrillProtocol? protocol = tooth.SurgicalGuideConfiguration?.DrillProtocol;
                    if (protocol is not null)
                    {
                        Trace.WriteLine("Protocol found: " + protocol.DisplayInformationDescriptorForSelected + " for tooth: " + tooth.ToothNumberForDisplay);
                        // One landscape page per started block of steps, stepping by 7 and then
                        // moving back one from the second page on. For 15 steps i takes 0, 7 and
                        // 13, giving 3 pages; for 7 steps there is 1 page.
                        for (int i = 0; i < protocol.ProtocolSteps.Count; i += 7)
                        {
                            pageContents.Add(new SurgicalGuideReportProtocolStepsOverviewPage());
                            var reportContentPage = new ReportContentPage();

                            reportContentPage.IsHeaderVisible = false;
                            reportContentPage.SetContent(pageContents.Last());
                            reportContentPage.Orientation = PdfSharp.PageOrientation.Landscape;
                            reportContentPage.SetContent(pageContents.Last());
                            AddPage(reportContentPage, false);
                            var caption = $"{_tableOfContents.Count + 1}.{tempIndexForPageCaption} {ConfigBase.Translation["Tooth"]} {tooth.ToothNumberForDisplay} : {ConfigBase.Translation["SurgicalGuideReport.DrillProtocolLabel"]}";
                            tempIndexForPageCaption++;
                            tableOfContentsChildren.Add(new IndexPageItem(caption, pages.IndexOf(reportContentPage) + 1, new List<IndexPageItem>()));
                            if (i > 0)
                            {
                                i--; // one step is overlaping between pages
                            }
                        }
                    }
                }

                List<Tuple<string, string>> currentToothLegalAndCommentsInfosImplant = new List<Tuple<string, string>>();
                List<Tuple<string, string>> currentToothLegalAndCommentsInfosSleeve = new List<Tuple<string, string>>();

                // The first row of each block names the tooth and shows the implant model. The
                // block is queued only if at least one implant legal text, comment or part name
                // exists.
                if (item.ImplantLegalInformation != null || item.ImplantComment != null || item.ImplantPartName != null)
                {
                    currentToothLegalAndCommentsInfosImplant.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationTooth"] + " " + tooth.ToothNumberForDisplay + ": ", item.ImplantModel));

                    if (item.ImplantLegalInformation != null)
                    {
                        currentToothLegalAndCommentsInfosImplant.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationImplant"], item.ImplantLegalInformation));
                    }
                    if (item.ImplantComment != null)
                    {
                        currentToothLegalAndCommentsInfosImplant.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.CommentImplant"], item.ImplantComment));
                    }
                    if (item.ImplantPartName != null)
                    {
                        currentToothLegalAndCommentsInfosImplant.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.ImplantPartName"], item.ImplantPartName));
                    }

                    _legalInfosImplants.Enqueue(currentToothLegalAndCommentsInfosImplant);
                }

                // Drill and drill handle texts share the sleeve block, whose heading row shows the
                // sleeve display text.
                if (item.SleeveLegalInformation != null || item.SleeveComment != null || item.DrillLegalInformation != null ||
                    item.DrillHandleLegalInformation != null || item.DrillComment != null || item.DrillHandleComment != null)
                {
                    currentToothLegalAndCommentsInfosSleeve.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationTooth"] + " " + tooth.ToothNumberForDisplay + ": ", item.SleeveDisplayInformation));

                    if (item.SleeveLegalInformation != null)
                    {
                        currentToothLegalAndCommentsInfosSleeve.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationSleeve"], item.SleeveLegalInformation));
                    }
                    if (item.SleeveComment != null)
                    {
                        currentToothLegalAndCommentsInfosSleeve.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.CommentSleeve"], item.SleeveComment));
                    }
                    if (item.DrillLegalInformation != null)
                    {
                        currentToothLegalAndCommentsInfosSleeve.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationDrill"], item.DrillLegalInformation));
                    }
                    if (item.DrillHandleLegalInformation != null)
                    {
                        currentToothLegalAndCommentsInfosSleeve.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationDrillHandle"], item.DrillHandleLegalInformation));
                    }
                    if (item.DrillComment != null)
                    {
                        currentToothLegalAndCommentsInfosSleeve.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.CommentDrill"], item.DrillComment));
                    }
                    if (item.DrillHandleComment != null)
                    {
                        currentToothLegalAndCommentsInfosSleeve.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.CommentDrillHandle"], item.DrillHandleComment));
                    }

                    _legalInfosSleeves.Enqueue(currentToothLegalAndCommentsInfosSleeve);
                }

                // Each protocol page receives the same tooth item plus its page index j, and the
                // page uses that index to pick its share of the steps.
                if (optionalProperties.HasDrillProtocol)
                {
                    for (int j = 0; j < pageContents.Count; j++)
                    {
                        pageContents[j].AddInformation(item, patientName, ProjectName, tooth.IsLower.GetValueOrDefault() ? JawType.LowerJaw : JawType.UpperJaw, j);
                    }
                }
                else
                {
                    pageContent.AddInformationColumn(item, optionalProperties, 1);
                }
            }
            // Anchor pins are filtered by jaw. Empty strings count as missing, and the heading row
            // is inserted at position 0 only when some text was found.
            foreach (AnchorPin pin in ImplantPlanningHelper.AnchorPins)
            {
                if (_jawTypeForReport == JawType.BothJaws || _jawTypeForReport == pin.JawType)
                {
                    List<Tuple<string, string>> currentAnchorPinLegalInfos = new List<Tuple<string, string>>();

                    if (!string.IsNullOrEmpty(pin.FixationConfig.SelectedLibraryEntry.LegalInformation))
                        currentAnchorPinLegalInfos.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.LegalInformationAnchorPin"],
                                                                                 pin.FixationConfig.SelectedLibraryEntry.LegalInformation));

                    if (pin.LibraryPartInfo?.Parts != null && pin.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] is PartInfo partInfo)
                    {
                        if (!string.IsNullOrEmpty(partInfo.PartComment))
                            currentAnchorPinLegalInfos.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.AnchorPinPartComment"], partInfo.PartComment));

                        if (!string.IsNullOrEmpty(partInfo.PartName))
                            currentAnchorPinLegalInfos.Add(new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.AnchorPinPartName"], partInfo.PartName));
                    }

                    if (currentAnchorPinLegalInfos.Count > 0)
                    {
                        currentAnchorPinLegalInfos.Insert(0, new Tuple<string, string>(ConfigBase.Translation["SurgicalGuideReport.InformationAnchorPin"] + " " + pin.PinIndexWithArrow + " : ", pin.FixationConfig.SelectedLibraryEntry.DisplayInformation));
                        _legalInfosAnchorPins.Enqueue(currentAnchorPinLegalInfos);
                    }
                }
            }

            // The section points to the page number of its first child, so this step needs at
            // least one protocol tooth.
            _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1) + ". " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Title.v1"],
          tableOfContentsChildren[0].PageNumber, tableOfContentsChildren));
        }

        /// <summary>
        /// True when any stored merged part checksum differs from the current mesh checksum. A
        /// missing checksum dictionary means no modification is reported.
        /// </summary>
        private bool WasAnyMergedMeshModified()
        {
            if (_jaw.SurgicalGuideData.ChecksumsOfMergedParts is null)
                return false;

            foreach (var mergedPart in _jaw.SurgicalGuideData.ChecksumsOfMergedParts.Keys)
            {
                if (ImplantPlanningHelper.GetChecksumOfMesh(mergedPart) != _jaw.SurgicalGuideData.ChecksumsOfMergedParts[mergedPart])
                    return true;
            }
            return false;
        }

        private void AddDisclaimerPage()
        {
            // Copies the jaw's accepted-risk flags onto the disclaimer. Only HasDrillProtocol is
            // set when the jaw, guide data or planning data is missing.
            DisclaimerPageContent disclaimerPageContent = new DisclaimerPageContent(_jaw, true);

            if (_jaw is not null && _jaw.SurgicalGuideData is not null && _jaw.ImplantPlanningData is not null)
            {
                disclaimerPageContent.IsEdentulousCaseWithoutAnchorPinsButUserProceeds = _jaw.SurgicalGuideData.IsEdentulousCaseWithoutAnchorPinsButUserProceeds;
                disclaimerPageContent.HasIntersectionsWithBottomButUserProceeds = _jaw.SurgicalGuideData.HasIntersectionsWithBottomAfterFreeformingButUserProceeds;
                disclaimerPageContent.HasCollissionWithInvasivPartsButUserProceeds = _jaw.SurgicalGuideData.HasCollissionWithInvasivPartsButUserProceeds;
                disclaimerPageContent.HasIntersectionsWithClearanceObjectsButUserProceeds = _jaw.SurgicalGuideData.HasIntersectionsWithClearanceObjectsButUserProceeds;
                disclaimerPageContent.BaseMeshesForGuideDesignWereModifiedByUser = _jaw.SurgicalGuideData.BaseMeshesForGuideDesignWereModifiedByUser;
                disclaimerPageContent.MergedMeshesWereModifiedByUser = WasAnyMergedMeshModified();
                disclaimerPageContent.SleeveHasCollisionWithJawScansButUserProceeds = _jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds is not null && _jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds.Count > 0;
                // Flagged only when anchor pins exist and their safety distance is below 1.
                disclaimerPageContent.AnchorPinSafetyDistanceVeryLowButUserProceeds = _jaw.ImplantPlanningData.SafetyDistanceAnchorPins < 1 && ImplantPlanningHelper.AnchorPins.Count > 0;
                disclaimerPageContent.HasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport = _jaw.SurgicalGuideData.HasAcceptedJawboneHashMismatchAfterImplantPlanningInformationImport;
                var surgicalGuideDesignInformationForLowerJaw = _jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(JawType.LowerJaw);
                disclaimerPageContent.HasUserDefinedBoneSupportedMeshForLowerJaw = surgicalGuideDesignInformationForLowerJaw is not null && surgicalGuideDesignInformationForLowerJaw.SelectedGuideType == SurgicalGuideData.GuideTypes.BoneSupportedJawWalker;

                var baseMeshInDefinedSoluMotionSceneIsNotTheChosenCTBaseScansForStaticJaw = !ImplantPlanningHelper.IsToothPartRegistrationObjectForStaticJaw(_jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetBaseMeshForStaticJaw(), false) || ImplantPlanningHelper.CTAlignmentObjectWasModifiedManuallyForStaticJaw();
                var baseMeshInDefinedSoluMotionSceneIsNotTheChosenCTBaseScansForMovingJaw = !ImplantPlanningHelper.IsToothPartRegistrationObjectForMovingJaw(_jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetBaseMeshForMovingJaw(), false) || ImplantPlanningHelper.CTAlignmentObjectWasModifiedManuallyForMovingJaw();

                // In dual-jaw planning the upper jaw check uses the moving-jaw base mesh.
                // Otherwise it applies only when the upper jaw was planned, using the static-jaw
                // base mesh.
                disclaimerPageContent.SurgicalGuideBaseMeshForUpperJawIsDifferentToCTAlignmentObject = _jaw.ImplantPlanningData.IsDualJawPlanning ? baseMeshInDefinedSoluMotionSceneIsNotTheChosenCTBaseScansForMovingJaw : _jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.UpperJaw && baseMeshInDefinedSoluMotionSceneIsNotTheChosenCTBaseScansForStaticJaw;
                // The lower jaw check always uses the static-jaw base mesh and applies in dual-jaw
                // planning or when the lower jaw was planned.
                disclaimerPageContent.SurgicalGuideBaseMeshForLowerJawIsDifferentToCTAlignmentObject = (_jaw.ImplantPlanningData.IsDualJawPlanning || _jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.LowerJaw) && baseMeshInDefinedSoluMotionSceneIsNotTheChosenCTBaseScansForStaticJaw;


                disclaimerPageContent.HasAcceptedIntersectionsBetweenStackedGuidesAndMasterGuide = _jaw.SurgicalGuideData.HasIntersectionsBetweenStackguideAndMasterGuide;
                disclaimerPageContent.HasAcceptedIntersectionsBetweenStackedGuidesAndMasterGuide = _jaw.SurgicalGuideData.HasIntersectionsBetweenStackguideAndMasterGuide;
            }

            disclaimerPageContent.HasDrillProtocol = _hasAtLeastOneDrillProtocolPage;

            ReportContentPage disclaimerPage = new ReportContentPage(disclaimerPageContent);
            disclaimerPage.SetContent(disclaimerPageContent);
            AddPage(disclaimerPage);

            _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1) + ". " + ConfigBase.Translation["ImplantPlanningReport.DisclaimerHeader"], pages.IndexOf(disclaimerPage) + 1, new List<IndexPageItem>()));
        }

        /// <summary>
        /// Drains each legal queue into pages of roughly pageBreakAfterNrOfChars characters, each
        /// page with its own index entry, in the order implants, sleeves, anchor pins.
        /// </summary>
        private void AddLegalInformationPages()
        {
            // Size of one block is the summed length of every label and text in it; for example
            // the rows ("Tooth 1: ", "X") and ("Comment", "abc") count 9 + 1 + 7 + 3 = 20.
            Func<List<Tuple<string, string>>, int> GetTuple = (tInfo) => tInfo.Sum(e => e.Item1.Length + e.Item2.Length);

            // Implants
            if (_legalInfosImplants is not null)
            {
                while (_legalInfosImplants.Count > 0)
                {
                    int charPerPage = 0;
                    List<List<Tuple<string, string>>> currentPageLegalInformations = new List<List<Tuple<string, string>>>();

                    // A page always takes at least one block and keeps taking blocks while it is
                    // under the limit. Blocks of 3000, 2500 and 1000 characters give one page of
                    // 5500 and one of 1000.
                    do
                    {
                        List<Tuple<string, string>> currentInfo = _legalInfosImplants.Dequeue();
                        currentPageLegalInformations.Add(currentInfo);
                        Interlocked.Add(ref charPerPage, GetTuple(currentInfo));
                    }
                    while (_legalInfosImplants.Count > 0 && charPerPage < pageBreakAfterNrOfChars);

                    LegalInformationPageContent legalInformationPageContent = new LegalInformationPageContent(ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderImplants"], currentPageLegalInformations);

                    ReportContentPage legalInformationPage = new ReportContentPage(legalInformationPageContent);
                    legalInformationPage.SetContent(legalInformationPageContent);
                    AddPage(legalInformationPage);

                    _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1) + ". " + ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderImplants"], pages.IndexOf(legalInformationPage) + 1, new List<IndexPageItem>()));
                }
            }

            // Drill Sleeves
            if (_legalInfosSleeves is not null)
            {
                while (_legalInfosSleeves.Count > 0)
                {
                    int charPerPage = 0;
                    List<List<Tuple<string, string>>> currentPageLegalInformations = new List<List<Tuple<string, string>>>();

                    do
                    {
                        List<Tuple<string, string>> currentInfo = _legalInfosSleeves.Dequeue();
                        currentPageLegalInformations.Add(currentInfo);
                        Interlocked.Add(ref charPerPage, GetTuple(currentInfo));
                    }
                    while (_legalInfosSleeves.Count > 0 && charPerPage < pageBreakAfterNrOfChars);

                    LegalInformationPageContent legalInformationPageContent = new LegalInformationPageContent(ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderSleeves"], currentPageLegalInformations);

                    ReportContentPage legalInformationPage = new ReportContentPage(legalInformationPageContent);
                    legalInformationPage.SetContent(legalInformationPageContent);
                    AddPage(legalInformationPage);

                    _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1) + ". " + ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderSleeves"], pages.IndexOf(legalInformationPage) + 1, new List<IndexPageItem>()));
                }
            }

            // Anchor Pins

            if (_legalInfosAnchorPins is not null)
            {
                while (_legalInfosAnchorPins.Count > 0)
                {
                    int charPerPage = 0;
                    List<List<Tuple<string, string>>> currentPageLegalInformations = new List<List<Tuple<string, string>>>();

                    do
                    {
                        List<Tuple<string, string>> currentInfo = _legalInfosAnchorPins.Dequeue();
                        currentPageLegalInformations.Add(currentInfo);
                        Interlocked.Add(ref charPerPage, GetTuple(currentInfo));
                    }
                    while (_legalInfosAnchorPins.Count > 0 && charPerPage < pageBreakAfterNrOfChars);

                    LegalInformationPageContent legalInformationPageContent = new LegalInformationPageContent(ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderAnchorPins"], currentPageLegalInformations);

                    ReportContentPage legalInformationPage = new ReportContentPage(legalInformationPageContent);
                    legalInformationPage.SetContent(legalInformationPageContent);
                    AddPage(legalInformationPage);

                    _tableOfContents.Add(new IndexPageItem((_tableOfContents.Count + 1) + ". " + ConfigBase.Translation["SurgicalGuideReport.LegalInformationHeaderAnchorPins"], pages.IndexOf(legalInformationPage) + 1, new List<IndexPageItem>()));
                }
            }
        }

        /// <summary>
        /// Sets the column and section flags a tooth's protocol page needs. It returns early with
        /// everything unset for a null tooth, null properties or a tooth without a guide
        /// configuration.
        /// </summary>
        private void HasOptionalPropertiesForSelectedTeeth(Tooth tooth, OptionalPropertiesForReport optionalProperties)
        {
            if (tooth is null || optionalProperties is null)
            {
                return;
            }

            if (tooth.SurgicalGuideConfiguration is null)
            {
                return;
            }

            if (tooth.SurgicalGuideConfiguration.Sleeve is not null)
            {
                if (tooth.SurgicalGuideConfiguration.Sleeve.CanBePositionedFreely is true)
                {
                    optionalProperties.HasFreelyPositionedSleeves = true;
                }
            }

            if (tooth.SurgicalGuideConfiguration.Drill is not null && tooth.SurgicalGuideConfiguration.Drill.ReferenceColorSpecified)
            {
                optionalProperties.HasDrillColors = true;
            }

            if (tooth.SurgicalGuideConfiguration.DrillHandle is not null)
            {
                optionalProperties.HasDrillHandles = true;
            }

            // The icon is read through the application dispatcher because this runs on a
            // thread-pool task. A declared filename whose icon is still null does not set the
            // flag.
            if (tooth.SurgicalGuideConfiguration.DrillHandle is not null && tooth.SurgicalGuideConfiguration.DrillHandle.ReferenceIconFilenameSpecified && Application.Current.Dispatcher.Invoke(() => tooth.SurgicalGuideConfiguration.DrillHandle.ReferenceIcon) is not null)
            {
                optionalProperties.HasDrillHandleIcons = true;
            }

            // The Sleeve access needs no null check here because only teeth with a configured
            // sleeve reach this method.
            if (ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(tooth.ToothNumber, ToothPartType.PlaceholderImplant) || tooth.SurgicalGuideConfiguration.Sleeve.IsSigned ||
                tooth.SurgicalGuideConfiguration.SurgicalKitData.IsSigned)
            {
                optionalProperties.HasSignedLibraries = true;
            }

            // The import comparisons run only for jaws that imported planning information with
            // precise registration.
            if (tooth.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault(false))
            {
                // sleeve
                Sleeve? finalSelectedSleeve = tooth.SurgicalGuideConfiguration.Sleeve;
                if (tooth.Jaw.SurgicalGuideData.HasImportedSleeveConfigurationChanged(finalSelectedSleeve, tooth))
                {
                    optionalProperties.SurgicalGuideSleeveConfigurationWasChangedAfterImport = true;
                }

                // kit
                Kit? finalSelectedKit = tooth.SurgicalGuideConfiguration.SurgicalKitData;
                if (tooth.Jaw.SurgicalGuideData.HasImportedKitConfigurationChanged(finalSelectedKit, tooth))
                {
                    optionalProperties.SurgicalGuideKitConfigurationWasChangedAfterImport = true;
                }

                // protocol
                DrillProtocol? finalSelectedDrillProtocol = tooth.SurgicalGuideConfiguration.DrillProtocol;
                if (tooth.Jaw.SurgicalGuideData.HasImportedDrillProtocolConfigurationChanged(finalSelectedDrillProtocol, tooth))
                {
                    optionalProperties.SurgicalGuideDrillProtocolWasChangedAfterImport = true;
                }
            }

            // Full drill sequence pages need the application setting, no skip request from the
            // constructor and a selected drill protocol. Later code relies on that protocol being
            // non-null whenever this flag is true.
            optionalProperties.HasDrillProtocol = ApplicationSettingsProviderImplantPlanning.Instance.SurgicalProtocolGenerateFullDrillSequencePagesIfPossible && !_skipFullDrillSequenceGeneration && tooth.SurgicalGuideConfiguration.DrillProtocol is not null;

            _hasAtLeastOneDrillProtocolPage |= optionalProperties.HasDrillProtocol;
        }

        /// <summary>
        /// Throws UserBreakException when cancellation is pending. Implant, sleeve and drill data
        /// are always gathered, and the drill protocol summary and step images only when requested.
        /// </summary>
        private async Task<SurgicalGuideProtocolInformationItem> CollectSurgicalProtocolInformationForTooth(Tooth tooth, bool collectDrillProtocolInformation = true)
        {
            if (WatchDog is not null && WatchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            var item = new SurgicalGuideProtocolInformationItem();
            if (collectDrillProtocolInformation)
            {
                CollectCommonSurgicalGuideReportInformationForTooth(item, tooth);
                CollectCommonDrillProtocolInformationForImplantTooth(item, tooth);
                await CollectDrillProtocolStepInformationForImplantTooth(item, tooth);
            }
            else
            {
                CollectCommonSurgicalGuideReportInformationForTooth(item, tooth);
            }

            return item;
        }

        /// <summary>
        /// The order matters: the sleeve step reads item.IsPlaceholderImplant, which the implant
        /// step sets first.
        /// </summary>
        private void CollectCommonSurgicalGuideReportInformationForTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            CollectImplantInformationForImplantTooth(item, tooth);
            CollectSleeveInformationForImplantTooth(item, tooth);
            CollectDrillInformationForImplantTooth(item, tooth);
        }

        private void CollectImplantInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            // A tooth without an implant placeholder leaves the item's implant fields unset. When
            // a debugger is attached this throws instead, to draw attention during development.
            if (item is null || tooth is null || (tooth[ToothPartType.PlaceholderImplant] is null && tooth[ToothPartType.PlaceholderImplant] is not PlanningImplant))
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("No valid input data for collecting implant information! Dear developer: Why does this happens here?");
                }
                return; // edentulous implants are not listed within the protocol
            }
            if (WatchDog is not null && WatchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            var implant = tooth[ToothPartType.PlaceholderImplant] as PlanningImplant;
            var implantConfig = tooth.ImplantConfigs.ImplantForImplantPlanningConfig;
            PartInfo? implantPart = null;
            // Library texts are taken from the first library part entry in the configured
            // language. When no entry exists, the manufacturer and article fields fall back to the
            // not-available text.
            if (implant.LibraryPartInfo is not null && implant.LibraryPartInfo.Parts is not null && implant.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] is not null)
            {
                implantPart = implant.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
            }
            item.ToothNumberForDisplay = tooth.ToothNumberForDisplay;
            item.ImplantModel = implant.Model;
            item.ImplantLengthForDisplay = ConvertDoubleToStringForReport(implant.LengthOfficial, "mm");
            item.ImplantBodyDiameterForDisplay = ConvertDoubleToStringForReport(implant.DiameterBodyOfficial, "mm");
            item.ImplantPlatformDiameterForDisplay = ConvertDoubleToStringForReport(implant.DiameterPlatformOfficial, "mm");
            item.IsPlaceholderImplant = implant.IsPlaceholderImplant;
            item.ImplantLegalInformation = !string.IsNullOrEmpty(implantConfig.SelectedLibraryEntry.LegalInformation) ? implantConfig.SelectedLibraryEntry.LegalInformation : null;
            
            // Placeholder implants show a generic text for manufacturer and article number, take
            // their signed state from the implant configuration and have no drawing.
            if (item.IsPlaceholderImplant)
            {
                item.ImplantManufacturer = ConfigBase.Translation["SurgicalGuideReport.Placeholder.ImplantInformation.General"];
                item.ImplantArticleNumber = ConfigBase.Translation["SurgicalGuideReport.Placeholder.ImplantInformation.General"];
                item.ImplantWasSigned = implantConfig.IsSigned;
                item.ImplantSignedInfoText = item.ImplantWasSigned ? ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"] : ConfigBase.Translation["ImplantPlanningReport.UnsignedText"];
                item.ImplantDrawingImage = null; // that does not exist for placeholders
            }
            else
            {
                item.ImplantManufacturer = implantPart == null || string.IsNullOrEmpty(implantPart.Manufacturer) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : implantPart.Manufacturer;
                item.ImplantArticleNumber = implantPart == null || string.IsNullOrEmpty(implantPart.PartNumber) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : implantPart.PartNumber;
                item.ImplantComment = implantPart is not null && implantPart.PartCommentSpecified ? implantPart.PartComment : null;
                item.ImplantPartName = implantPart is not null && implantPart.PartNameSpecified ? implantPart.PartName : null;
                item.ImplantWasSigned = ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(tooth.ToothNumber, ToothPartType.PlaceholderImplant);
                item.ImplantSignedInfoText = item.ImplantWasSigned ? ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"] : ConfigBase.Translation["ImplantPlanningReport.UnsignedText"];
                item.ImplantDrawingImage = _imageCreator.GetOverviewImageForImplant(implant);
            }
            
            item.ImplantReferenceColor = implantConfig.SelectedReferenceColor;
        }

        private void CollectSleeveInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            // Needs sleeve and implant placeholders plus a configured sleeve. Otherwise it returns
            // with the sleeve fields unset, or throws when a debugger is attached.
            if (item is null || tooth is null || tooth[ToothPartType.PlaceholderSleeve] is null || tooth[ToothPartType.PlaceholderImplant] is null || tooth.SurgicalGuideConfiguration is null || tooth.SurgicalGuideConfiguration.Sleeve is null)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("No valid input data for collecting sleeve information! Dear developer: Why does this happens here?");
                }
                return;
            }
            if (WatchDog is not null && WatchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            var implant = tooth[ToothPartType.PlaceholderImplant];
            var sleeve = tooth[ToothPartType.PlaceholderSleeve];
            PartInfo? sleevePart = null;
            Sleeve? selectedSleeve = tooth.SurgicalGuideConfiguration.Sleeve;
            if (sleeve.LibraryPartInfo is not null && sleeve.LibraryPartInfo.Parts is not null && sleeve.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] is not null)
            {
                sleevePart = sleeve.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
            }
                item.SleeveModel = sleevePart == null || string.IsNullOrEmpty(sleevePart.PartName) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : sleevePart.PartName;
            item.SleeveDisplayInformation = selectedSleeve.DisplayInformationDescriptorForSelectedWithoutKeywords;
            item.SleeveManufacturer = sleevePart == null || string.IsNullOrEmpty(sleevePart.Manufacturer) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : sleevePart.Manufacturer;
            item.SleeveLegalInformation = selectedSleeve.LegalInformationSpecified ? selectedSleeve.LegalInformation : null;
            item.SleeveArticleNumber = sleevePart == null || string.IsNullOrEmpty(sleevePart.PartNumber) ? ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] : sleevePart.PartNumber;
            item.SleeveHeightForDisplay = ConvertDoubleToStringForReport(selectedSleeve.OfficialHeight, "mm");
            item.SleeveComment = sleevePart is not null && sleevePart.PartCommentSpecified ? sleevePart.PartComment : null;
            item.SleeveInnerDiameterForDisplay = ConvertDoubleToStringForReport(selectedSleeve.OfficialInnerDiameter, "mm");

            item.IsGenericKitSelected = tooth.SurgicalGuideConfiguration.SurgicalKitData is not null && tooth.SurgicalGuideConfiguration.SurgicalKitData.IsGenericKit;
            item.IsFreelyPositioned = selectedSleeve.CanBePositionedFreely.GetValueOrDefault();
            // A freely positioned sleeve has no fixed offset, so the not-available text is
            // followed by a note about the manual offset.
            if (item.IsFreelyPositioned)
            {
                item.OffsetSleeveReferenceToImplantReferenceAndToImplantBoneLevelForDisplay = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"] + " " + ConfigBase.Translation["DentalProcessorControls.SurgicalProtocolPage.ManualOffsetBetweenSleeveReferenceToImplantBoneLevel"];
            }
            else
            {
                // The platform offset is the straight-line distance between the implant and sleeve
                // reference points. A sleeve without a reference point in the scene measures from
                // the default Vec3 value.
                Vec3 implantReferencePoint = tooth.ImplantConfigs.ImplantForImplantPlanningConfig.CalculateReferencePointForImplant((PlanningImplant)implant);
                Vec3 sleeveReferencePoint = selectedSleeve.ReferencePointInCurrentScene.GetValueOrDefault();
                double distHeight = sleeveReferencePoint.distanceTo(implantReferencePoint);
                item.OffsetSleeveReferenceToImplantReferenceAndToImplantBoneLevelForDisplay = ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveOffsetToPlatform"] + " " + ConvertDoubleToStringForReport(distHeight, "mm") + " / " +  ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveOffsetToBoneLevel"] + " " + ConvertDoubleToStringForReport(selectedSleeve.SleevePosition?.OffsetSleeveReferenceToImplantBoneLevel, "mm");
            }
            item.SleeveWasSigned = selectedSleeve.IsSigned;
            item.SleeveSignedInfoText = selectedSleeve.IsSigned ? ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"] : ConfigBase.Translation["ImplantPlanningReport.UnsignedText"];
            // The universal sleeve drawing and the total drill height apply only to freely
            // positioned sleeves on real implants. A missing calculated height is stored as 0 and
            // shown as not available.
            if (item.IsFreelyPositioned && !item.IsPlaceholderImplant)
            {
                item.SleeveReferenceToApicalImplantEnd = selectedSleeve.TotalDrillHeightCalculated is not null ? selectedSleeve.TotalDrillHeightCalculated.Value : 0;
                item.SleeveReferenceToApicalImplantEndForDisplay = ConvertDoubleToStringForReport(selectedSleeve.TotalDrillHeightCalculated, "mm " + ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveReferencePointToApicalImplantEnd.Warning"]);

                item.SleeveDrawingImage = _imageCreator.GetOverviewImageForUniversalSleeve(implant, sleeve, item);
            }
            else
            {
                item.SleeveReferenceToApicalImplantEnd = 0;
                item.SleeveReferenceToApicalImplantEndForDisplay = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];

                item.SleeveDrawingImage = _imageCreator.GetOverviewImageForSleeve(implant, sleeve, item);
            }
            item.SleeveReferenceColor = selectedSleeve.SleeveReferenceColor;
            item.HasChangedSleeveConfigurationAfterImport = tooth.Jaw.SurgicalGuideData.HasImportedSleeveConfigurationChanged(selectedSleeve, tooth);
        }

        /// <summary>
        /// Fills drill, drill handle and kit fields. Article data comes from the drill parts
        /// attached to the tooth, while sizes, colour and handle data come from the drill and
        /// handle in the tooth's guide configuration.
        /// </summary>
        private void CollectDrillInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            if (item is null || tooth is null)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("No valid input data for drill information! Dear developer: Why does this happens here?");
                }
                return;
            }
            if (WatchDog is not null && WatchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            var drill = tooth[ToothPartType.AdditorDrill];
            var drillHandle = tooth[ToothPartType.AdditorDrillhandle];
            PartInfo? drillPart = null;
            if (drill is not null && drill.LibraryPartInfo is not null && drill.LibraryPartInfo.Parts is not null && drill.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] is not null)
            {
                drillPart = drill.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
            }
            PartInfo? drillHandlePart = null;
            if (drillHandle is not null && drillHandle.LibraryPartInfo is not null && drillHandle.LibraryPartInfo.Parts is not null && drillHandle.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId] is not null)
            {
                drillHandlePart = drillHandle.LibraryPartInfo.Parts.First()[Config.ApplicationSettings.LanguageId];
            }
            item.DrillManufacturer = drillPart != null ? drillPart.Manufacturer : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            item.DrillArticleNumber = drillPart != null ? drillPart.PartNumber : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            item.DrillArticleName = drillPart != null ? drillPart.PartName : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            item.DrillComment = drillPart is not null && drillPart.PartCommentSpecified ? drillPart.PartComment : null;
            var finalSelectedDrill = tooth.SurgicalGuideConfiguration.Drill;
            var finalSelectedDrillHandle = tooth.SurgicalGuideConfiguration.DrillHandle;
            if (finalSelectedDrill is not null) //if no drill protocol is selected
            {
                item.DrillDisplayInformation = finalSelectedDrill.DisplayInformationDescriptorForSelectedWithoutKeywords;
                item.DrillLengthForDisplay = ConvertDoubleToStringForReport(finalSelectedDrill.DrillLength, "mm");
                item.DrillDiameterForDisplay = ConvertDoubleToStringForReport(finalSelectedDrill.DrillDiameter, "mm");
                item.DrillLegalInformation = finalSelectedDrill.LegalInformationSpecified ? finalSelectedDrill.LegalInformation : null;

                //drill color
                if (finalSelectedDrill.ReferenceColorSpecified)
                {
                    var color = finalSelectedDrill.ReferenceColor.GetValueOrDefault();
                    SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
                    brush.Freeze(); // Freeze for main UI thread to avoid errors
                    item.DrillColor = brush;
                }
                else
                {
                    item.DrillColor = null;
                }

                //drill handle
                if (finalSelectedDrillHandle is not null)
                {
                    item.DrillHandleDescription = finalSelectedDrillHandle.HandleNameSpecified ? finalSelectedDrillHandle.HandleName : ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
                    item.DrillHandleOuterDiameterForDisplay = ConvertDoubleToStringForReport(finalSelectedDrillHandle.OfficialOuterDiameter, "mm");
                    item.DrillHandleInnerDiameterForDisplay = ConvertDoubleToStringForReport(finalSelectedDrillHandle.OfficialInnerDiameter, "mm");
                    item.DrillHandleDepthOffsetForDisplay = ConvertDoubleToStringForReport(finalSelectedDrillHandle.OfficialDepthOffset, "mm");
                    item.DrillHandleLegalInformation = finalSelectedDrillHandle.LegalInformationSpecified ? finalSelectedDrillHandle.LegalInformation : null;
                    if (finalSelectedDrillHandle.ReferenceIconFilenameSpecified)
                    {
                        var icon = Application.Current.Dispatcher.Invoke(() => finalSelectedDrillHandle.ReferenceIcon);
                        if (icon == null)
                        {
                            Trace.WriteLine("Skipped DrillHandle.ReferenceIcon because it was not loaded at the same time as the library.");
                        }
                        item.DrillHandleIcon = icon;
                    }
                    item.DrillHandleComment = drillHandlePart is not null && drillHandlePart.PartCommentSpecified ? drillHandlePart.PartComment : null;
                }
            }
            else
            {
                // Without a selected drill the kit name stands in for the drill description, and
                // length, diameter and colour are left empty.
                item.DrillDisplayInformation = tooth.SurgicalGuideConfiguration.SurgicalKitData.KitName;
                item.DrillLengthForDisplay = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
                item.DrillDiameterForDisplay = ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
                item.DrillColor = null;
            }
            item.KitWasSigned = tooth.SurgicalGuideConfiguration.SurgicalKitData.IsSigned;
            item.KitSignedInfoText = item.KitWasSigned ? ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"] : ConfigBase.Translation["ImplantPlanningReport.UnsignedText"];
            item.HasChangedKitConfigurationAfterImport = tooth.Jaw.SurgicalGuideData.HasImportedKitConfigurationChanged(tooth.SurgicalGuideConfiguration.SurgicalKitData, tooth);
        }

        /// <summary>
        /// Runs only for teeth whose HasDrillProtocol flag is true, so the drill protocol is known
        /// to be present here. Cross-section images are added only when the jaw has DICOM head
        /// scans.
        /// </summary>
        private void CollectCommonDrillProtocolInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            if (WatchDog is not null && WatchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            var finalSelectedDrillProtocol  = tooth.SurgicalGuideConfiguration.DrillProtocol;
            var finalSelectedSleeve = tooth.SurgicalGuideConfiguration.Sleeve;
            var config = tooth.ImplantConfigs.ImplantForImplantPlanningConfig;
            item.DrillProtocolInformation = finalSelectedDrillProtocol.DisplayInformationDescriptorForSelectedWithoutKeywords;
            item.DrillProtocolKitDescription = finalSelectedDrillProtocol.Kit.KitName;
            item.DrillProtocolManufacturer = finalSelectedDrillProtocol.Supplier;
            item.DrillProtocolWasSigned = finalSelectedDrillProtocol.IsSigned;
            item.DrillProtocolSignedText = item.DrillProtocolWasSigned ? ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedText"] : ConfigBase.Translation["ImplantPlanningReport.UnsignedText"];
            var implant = tooth[ToothPartType.PlaceholderImplant];
            var sleeve = tooth[ToothPartType.PlaceholderSleeve];
            item.ImplantOverviewDrawingImageForDrillProtocol = _imageCreator.GetImplantOverviewImageForDrillProtocol(implant);
            item.SleeveOverviewDrawingImageForDrillProtocol = _imageCreator.GetSleeveOverviewImageForDrillProtocol(implant, sleeve);
            var imageCreator = new ImplantPlanningReportImageCreator(_jaw, _scene, _offscreenScenesManager);
            if (_jaw.DicomHeadScans.Count > 0)
            {
                item.ImplantCrossSectionImagesForDrillProtocol = imageCreator.GetCrossSectionImagesForImplant(implant as PlanningImplant, 1).ToList();
            }                                                                                                   
            item.DrillProtocolTags = finalSelectedDrillProtocol.TagList;
            item.DrillProtocolSupplierImage = finalSelectedDrillProtocol.Kit.SupplierIconSource;
            item.SleeveSupplierImage = finalSelectedSleeve.SupplierIconSource;
            item.ImplantSupplierImage = config.SelectedLibraryEntry.SupplierIconSource;
        }

        /// <summary>
        /// Renders every protocol step in two parallel passes over pooled offscreen scenes. The
        /// first pass finds the tallest step geometry, and the second draws each step at that
        /// shared height and checks for over- and underdrilling.
        /// </summary>
        private async Task CollectDrillProtocolStepInformationForImplantTooth(SurgicalGuideProtocolInformationItem item, Tooth tooth)
        {
            if (tooth is null || tooth.SurgicalGuideConfiguration is null || tooth.SurgicalGuideConfiguration.DrillProtocol is null)
            {
                return; // no drill protocol associated
            }
            if (WatchDog is not null && WatchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            var protocol = tooth.SurgicalGuideConfiguration.DrillProtocol;
            var sleeve = tooth.SurgicalGuideConfiguration.Sleeve;
            var implantConfig = tooth.ImplantConfigs.ImplantForImplantPlanningConfig;
            var tasks = new Action[protocol.ProtocolSteps.Count];
            int index = 0;
            // Starts at double.MinValue so the first measured height always replaces it. The lock
            // is needed because every step task updates it.
            var maxGeometryHeight = double.MinValue;
            var maxGeometryHeightLock = new object();
            
            void ComputeStepGeometryHeight(DentalData.Tooth tempTooth, double height, ProtocolStep step)
            {
                lock (maxGeometryHeightLock)
                {
                    maxGeometryHeight = Math.Max(maxGeometryHeight, height);
                }
            }

            // Builds a temporary jaw and tooth in the borrowed scene and generates the preview for
            // one step. Any preview failure becomes a DrillProtocolGenerationFailedException
            // listing kit, implant, sleeve and all error messages.
            Tooth GetTootOfTempScene(Scene tempScene, ProtocolStep step)
            {
                // erzeugt einen temporären Jaw und Tooth
                Jaw tempJaw = new Jaw(Application.Current.Dispatcher);
                var tempTooth = tempJaw.GetOrCreateByNumber(tooth.ToothNumber);
              
                var preview = new ImplantAndToolsPreviewService()
                {
                    GuideComponents = tooth.SurgicalGuideConfiguration.CloneShallow(),
                    Implant = implantConfig,
                    DefaultToFirstDrillIfUniversalSleeve = false,
                    CopyImplantInsteadOfReloading = true,
                    TargetAxisForHandle = Vec3.AxisY,
                    ShowImplant = step.ImplantDriverIdentifierSpecified
                };
                // CurrentProtocolStep is set on the CloneDeep result assigned to the
                // shallow-cloned configuration, not on
                // tooth.SurgicalGuideConfiguration.DrillProtocol, which the other step tasks also
                // read.
                preview.GuideComponents.DrillProtocol = tooth.SurgicalGuideConfiguration.DrillProtocol.CloneDeep() as DrillProtocol;
                preview.GuideComponents.DrillProtocol.CurrentProtocolStep = step;
               
                OpResult result = preview.GeneratePreview(tempScene, tempTooth, true);
                if (!result.Success)
                {
                    throw new SurgicalGuideOutputManager.DrillProtocolGenerationFailedException(
                        $"Drill protocol preview generation failed.\n" +
                        $"Protocol Information:\n" +
                        $"Kit: {item.DrillProtocolKitDescription}\n" +
                        $"Implant: {item.ImplantPartName}\n" +
                        $"Sleeve: {item.SleeveModel}\n" +
                        "\nMessages:\n" + result.Errors.Aggregate(string.Empty, (all, e) => all += e.Message + "\n"), result.Errors.FirstOrDefault());
                }

                return tempTooth;
            }

            foreach (var step in protocol.ProtocolSteps)
            {
                tasks[index++] = () =>
                {
                    if (WatchDog is not null && WatchDog.CancellationPending)
                    {
                        throw new UserBreakException();
                    }

                    var tempScene = _offscreenScenesManager.GetSceneFromPool();

                    using (OffscreenSceneReturnerFactory(tempScene))
                    {
                        Tooth tempTooth = GetTootOfTempScene(tempScene, step);
                        var height = _imageCreator.CalculateOverviewImageForProtocolStepHeight(tempTooth);
                        ComputeStepGeometryHeight(tempTooth, height, step);
                        
                    }
                };
            }

            // All heights must be known before any step image is drawn, so the second pass starts
            // only after this one has finished.
            await Task.WhenAll(tasks.Select(Task.Run));

            tasks = new Action[protocol.ProtocolSteps.Count];
            index = 0;

            var stepItems = new ConcurrentBag<DrillProtocolStepInformationItem>();

            foreach (var step in protocol.ProtocolSteps)
            {
                tasks[index++] = () =>
                {
                    if (WatchDog is not null && WatchDog.CancellationPending)
                    {
                        throw new UserBreakException();
                    }

                    var tempScene = _offscreenScenesManager.GetSceneFromPool();

                    using (OffscreenSceneReturnerFactory(tempScene))
                    {
                        Tooth tempTooth = GetTootOfTempScene(tempScene, step);

                        DrillProtocolStepInformationItem stepItem = new DrillProtocolStepInformationItem();
                        

                        uint stepId = step.StepPlaceInChronology;

                        // The sleeve colour marks steps 1, 7, 13 and so on, except a last step
                        // other than step 1. With 13 steps, steps 1 and 7 get it. A step number of
                        // 0 wraps in unsigned arithmetic to remainder 3 and gets none.
                        if (sleeve.SleeveReferenceColorSpecified)
                            if ((stepId - 1) % 6 == 0)
                                if (stepId != (uint)protocol.ProtocolSteps.Count || stepId == 1)
                                    stepItem.SleeveColor = sleeve.SleeveReferenceColor.Value.ToWPFColor();

                        stepItem.Id = stepId;
                        stepItem.Comment = step.Comment;
                        stepItem.ToolSizes = new List<ToolSize>();
                        stepItem.ToolDescriptionWithIcons = new List<ToolDescriptionWithIcon>();

                        foreach (ISurgicalKitComponent component in step.Parts)
                        {
                            if (component is null)
                            {
                                continue;
                            }

                            stepItem.AddToolSize(component);
                            stepItem.AssignColor(component);
                            stepItem.AddToolDescriptionWithIcon(component, tempTooth);

                            if (stepId == 1 && component is TissuePunch)
                                stepItem.IsFirstStepWithTissuePunch = true;

                            if (component is DrillHandle drillHandle)
                                stepItem.DrillHandleDepthOffset = drillHandle.DepthOffsetSpecified ? "+" + drillHandle.DepthOffset.Value.ToString() + " mm" : "";

                            if (component is ImplantDriver)
                            {
                                stepItem.ImplantColor = implantConfig.SelectedReferenceColor.ToWPFColor();

                                if (stepId == (uint)protocol.ProtocolSteps.Count)
                                    stepItem.IsLastStepWithImplantDriver = true;
                            }

                            if(component is Drill)
                            {
                                stepItem.IsDrillStep = true;
                            }
                        }
                        stepItem.IsLastDrillStep = protocol.LastDrillingStep == step;
                        stepItem.DrawingImage = _imageCreator.GetOverviewImageForProtocolStep(tempTooth, stepItem, maxGeometryHeight);
                        


                        // When a check reports both warnings, Underdrilling is kept because it is
                        // assigned last.
                        if (stepItem.IsDrillStep)
                        {
                            ImplantPlanningHelper.ImplantAndDrillProtocolDrillCheckResult? drillInfo = ImplantPlanningHelper.CheckImplantAndDrillProtocolDrillInProtocolStep(tempTooth);
                            
                            if (drillInfo is not null)
                            {
                                if (drillInfo.IsWarningOverdrilling)
                                {
                                    stepItem.DrillIssueType = DrillIssueType.Overdrilling;
                                    stepItem.DrillIssueDistance = drillInfo.Distance;
                                }
                                if (drillInfo.IsWarningUnderdrilling)
                                {
                                    stepItem.DrillIssueType = DrillIssueType.Underdrilling;
                                    stepItem.DrillIssueDistance = drillInfo.Distance;
                                }
                            }
                        }

                        stepItems.Add(stepItem);
                    }
                };
            }

            await Task.WhenAll(tasks.Select(Task.Run));

            // If every drill step underdrills, the steps with the smallest distance are marked,
            // all of them on a tie, and the tooth is flagged as underdrilling. Otherwise any
            // overdrilling step flags the tooth as overdrilling.
            var drillSteps = stepItems.Where(s => s.IsDrillStep).ToList();

            if (drillSteps.Count > 0)
            {
                bool allDrillsUnderdrilling = drillSteps
                    .All(s => s.DrillIssueType == DrillIssueType.Underdrilling);

                if (allDrillsUnderdrilling)
                {
                    var minDistance = drillSteps.Min(d => d.DrillIssueDistance);

                    var shortestDrills = drillSteps
                        .Where(d => d.DrillIssueDistance == minDistance);

                    foreach (var drill in shortestDrills)
                    {
                        drill.IsFurthestDrillInUnderdrillingProtocol = true;
                    }

                    item.DrillIssueType = DrillIssueType.Underdrilling;
                }
                else if (drillSteps.Any(s => s.DrillIssueType == DrillIssueType.Overdrilling))
                {
                    item.DrillIssueType = DrillIssueType.Overdrilling;
                }
            }

            // The bag is unordered, so steps are sorted by their chronological Id before the pages
            // read them.
            item.DrillProtocolStepInformationItems = stepItems.OrderBy(i => i.Id).ToList();

            if(item.DrillProtocolStepInformationItems.Count == 1)
            {
                item.DrillProtocolStepInformationItems[0].IsSingleStep = true;
            }
        }

        /// <summary>
        /// Formats a length for display, or returns the not-available text for null or NaN. It uses
        /// the configured decimal precision, the invariant culture (dot separator) and Math.Round's
        /// default rounding to even. For example, at precision 1, 4.25 becomes "4.2 mm" with unit
        /// "mm".
        /// </summary>
        public static string ConvertDoubleToStringForReport(double? value, string units = "")
        {
            if (value is null || double.IsNaN(value.Value))
            {
                return ConfigBase.Translation["SurgicalGuide.Information.NotAvailable"];
            }
            return Math.Round(value.Value, Config.ApplicationSettings.ImplantPlanningLibraryLengthDecimalPrecision).ToString(NumberFormatInfo.InvariantInfo) + (string.IsNullOrEmpty(units) ? "" : (" " + units));
        }

        /// <summary>
        /// Looks up the step's tissue punch in the kit library, creating the library if the field
        /// is null. It returns null when the step names none or the lookup fails, and throws only
        /// with a debugger attached.
        /// </summary>
        private TissuePunch GetTissuePunchFromProtocolStepByIdentifier(ProtocolStep step)
        {
            if (step is not null && step.TissuePunchIdentifierSpecified)
            {
                _genericTissuePunchLibrary ??= new TissuePunchLibrary(Config.KitLibrary);
                var tissuePunch = _genericTissuePunchLibrary.GetLibraryItemFromIdentifier(step.TissuePunchIdentifier) as TissuePunch;
                if (!string.IsNullOrEmpty(step.TissuePunchIdentifier) && tissuePunch is null)
                {
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("No valid tissue punch found for existing tissue punch identifier!");
                    }
                }
                return tissuePunch; // still valid result here (if tissue punch library has failed to load in production? or if a wrong step was selected)
            }
            return null; // no tissue punch selected
        }

        /// <summary>
        /// Same lookup pattern as for tissue punches, applied to the step's drill identifier and
        /// the drill library.
        /// </summary>
        private Drill GetDrillFromProtocolStepByIdentifier(ProtocolStep step)
        {
            if (step is not null && step.DrillIdentifierSpecified)
            {
                _genericDrillLibrary ??= new DrillLibrary(Config.KitLibrary);
                var drill = _genericDrillLibrary.GetLibraryItemFromIdentifier(step.DrillIdentifier) as Drill;
                if (!string.IsNullOrEmpty(step.DrillIdentifier) && drill is null)
                {
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("No valid drill found for existing drill identifier!");
                    }
                }
                return drill; // still valid result here (if drill library has failed to load in production? or if a wrong step was selected)
            }
            return null; // no drill selected
        }

        /// <summary>
        /// Same lookup pattern, applied to the step's drill handle identifier and the drill handle
        /// library.
        /// </summary>
        private DrillHandle GetDrillHandleFromProtocolStepByIdentifier(ProtocolStep step)
        {
            if (step is not null && step.DrillHandleIdentifierSpecified)
            {
                _genericDrillHandleLibrary ??= new DrillHandleLibrary(Config.KitLibrary);
                var drillHandle = _genericDrillHandleLibrary.GetLibraryItemFromIdentifier(step.DrillHandleIdentifier) as DrillHandle;
                if (!string.IsNullOrEmpty(step.DrillHandleIdentifier) && drillHandle is null)
                {
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("No valid drill handle found for existing drill handle identifier!");
                    }
                }
                return drillHandle; // still valid result here (if drill handle library has failed to load in production? or if a wrong step was selected)
            }
            return null; // no drill handle selected
        }

        /// <summary>
        /// Same lookup pattern, applied to the step's implant driver identifier and the implant
        /// driver library.
        /// </summary>
        private ImplantDriver GetImplantDriverFromProtocolStepByIdentifier(ProtocolStep step)
        {
            if (step is not null && step.ImplantDriverIdentifierSpecified)
            {
                _genericImplantDriverLibrary ??= new ImplantDriverLibrary(Config.KitLibrary);
                var implantDriver = _genericImplantDriverLibrary.GetLibraryItemFromIdentifier(step.ImplantDriverIdentifier) as ImplantDriver;
                if (!string.IsNullOrEmpty(step.ImplantDriverIdentifier) && implantDriver is null)
                {
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("No valid implant driver found for existing implant driver identifier!");
                    }
                }
                return implantDriver; // still valid result here (if implant driver library has failed to load in production? or if a wrong step was selected)
            }
            return null; // no implant driver selected
        }
    }
}
