/*
 * Fills the surgical protocol page of a surgical guide report: a table whose first column holds
 * translated row labels and whose other columns each describe one implant, its sleeve and, unless
 * a drill protocol is used, its kit and drill. AddRowSectionsAndRowHeaders must run first. It lays
 * out the section headers and label rows, adding or skipping rows according to the optional report
 * properties. Each AddInformationColumn call adds one column and fills it by walking the same row
 * sequence with the same conditions, so the two methods must be changed together.
 * AddInformationColumn also shows the footnotes that explain the "1" and "2" marks on signed and
 * changed cells.
 */
using DentalConfig;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
    /// <summary>
    /// Interaction logic for SurgicalGuideReportProtocolPageContent.xaml
    /// </summary>
    public partial class SurgicalGuideReportProtocolPageContent : SurgicalGuideReportProtocolBaseTablePage
    {
        /// <summary>
        /// Prepares the page before any rows or columns exist; the table itself is filled later
        /// through the two public methods.
        /// </summary>
        public SurgicalGuideReportProtocolPageContent()
        {
            // Set before InitializeComponent so bindings declared in the XAML read properties of
            // this page as soon as the elements are created.
            DataContext = this;
            InitializeComponent();
            ContentInformation = ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Title.v1"];
            // Runs after InitializeComponent and after ContentInformation is set, so the elements
            // it walks already exist.
            VisualTreeConfigurator.Walk(this);
        }

        /// <summary>
        /// Builds the label column row by row, with rowIndex always pointing at the last row added.
        /// Without optional rows, row 0 is the implant section, rows 1 to 9 are implant labels, row
        /// 10 is the sleeve section and rows 11 to 16 are the fixed sleeve labels. Every condition
        /// here has a matching condition in AddInformationColumn.
        /// </summary>
        public void AddRowSectionsAndRowHeaders(int numberOfImplants, OptionalPropertiesForReport specialProperties)
        {
            var grid = informationTable;
            var rowIndex = 0;
            // numberOfImplants is handed to each section header, which sits at row 0 before any
            // label row.
            AddNewSection(grid, rowIndex, numberOfImplants, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ImplantInformationSection"], (GridLength)TryFindResource("sectionHeaderRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ToothNumberLabel"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ImplantModel"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["ImplantPlanningReport.Manufacturer"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ArticleNumber"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ImplantLength"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ImplantBodyDiameter"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ImplantPlatformDiameter"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.LibraryIntegrity"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            // The image row takes its height from imageRowHeight rather than the entry height used
            // by text rows.
            AddNewImageRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Image"], (GridLength)TryFindResource("imageRowHeight"));
            // Sleeve section header; in the basic layout this is row 10, which
            // AddInformationColumn skips with a bare increment.
            AddNewSection(grid, ++rowIndex, numberOfImplants, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveInformationSection"], (GridLength)TryFindResource("sectionHeaderRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.DisplayInformation"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["ImplantPlanningReport.SleeveModel"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["ImplantPlanningReport.Manufacturer"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ArticleNumber"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveHeight"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveInnerDiameter"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));

            // The offset row exists only without a drill protocol; AddInformationColumn fills it
            // under the same condition.
            if (!specialProperties.HasDrillProtocol)
            {
                AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveOffsetNew"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            }

            // Added for the whole table once any sleeve is freely positioned; columns whose sleeve
            // is not get a not-used filler here.
            if (specialProperties.HasFreelyPositionedSleeves)
            {
                AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SleeveReferencePointToApicalImplantEnd"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            }

            AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.LibraryIntegrity"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            AddNewImageRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.Image"], (GridLength)TryFindResource("imageRowHeight"));

            // With a drill protocol the table ends at the sleeve image row, and the kit and drill
            // rows are never created.
            if (!specialProperties.HasDrillProtocol)
            {
                AddNewSection(grid, ++rowIndex, numberOfImplants, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SurgicalKitAndDrillInformationSection"], (GridLength)TryFindResource("sectionHeaderRowHeight"));
                AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.DisplayInformation"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
                AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillPartName"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
                AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillManufacturer"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
                AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillArticleNumber"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
                AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillLength"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
                AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillDiameter"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));

                // The colour, handle and handle icon rows are all optional, so their row indices
                // shift depending on which ones are present.
                if (specialProperties.HasDrillColors)
                {
                    AddColorRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillColorCode"], (GridLength)TryFindResource("sectionEntryRowHeight"));
                }

                if (specialProperties.HasDrillHandles)
                {
                    AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillHandleDescription"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
                    AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillHandleOuterDiameter"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
                    AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillHandleInnerDiameter"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
                    AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillHandleDepthOffset"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
                }

                if (specialProperties.HasDrillHandleIcons)
                {
                    // The handle icon row uses the entry height, not the larger image row height.
                    AddNewImageRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.DrillHandleIcon"], (GridLength)TryFindResource("sectionEntryRowHeight"));
                }

                // Library integrity is the last row whenever the kit section exists; the spanning
                // cell in AddInformationColumn relies on this.
                AddNewTextRowHeader(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.LibraryIntegrity"], false, (GridLength)TryFindResource("sectionEntryRowHeight"));
            }
        }

        /// <summary>
        /// Adds one column and fills it for a single implant. properties must match the value given
        /// to AddRowSectionsAndRowHeaders, or the cells land on the wrong labels.
        /// </summary>
        public void AddInformationColumn(SurgicalGuideProtocolInformationItem item, OptionalPropertiesForReport properties, int column)
        {
            var grid = informationTable;
            // Cells below are placed by the column argument, not by the index of this new
            // definition, so the two must agree.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = (GridLength)TryFindResource("contentColumnWidth") });

            if (properties.HasSignedLibraries)
            {
                signedLibraryFootnote.Visibility = Visibility.Visible;
                // Setting Text clears the inlines from an earlier call, so the footnote is rebuilt
                // once and not repeated for each column.
                signedLibraryFootnote.Text = "";
                signedLibraryFootnote.Margin = new Thickness(5, 0, 2, 0);
                // The footnote mark is a small bold run at the top baseline so it reads as a
                // superscript.
                var footnoteEntryRun = new Run("1");
                footnoteEntryRun.BaselineAlignment = BaselineAlignment.Top;
                footnoteEntryRun.FontSize = 8;
                footnoteEntryRun.FontWeight = FontWeights.Bold;
                signedLibraryFootnote.Inlines.Add(footnoteEntryRun);
                signedLibraryFootnote.Inlines.Add(new Run(ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.SignedLibraries.Footnote"]));
            }

            // One footnote covers changes to the sleeve, the kit or the drill protocol after
            // import.
            if (properties.SurgicalGuideSleeveConfigurationWasChangedAfterImport || properties.SurgicalGuideKitConfigurationWasChangedAfterImport || properties.SurgicalGuideDrillProtocolWasChangedAfterImport)
            {
                surgicalGuideConfigurationChangedAfterImportFootnote.Visibility = Visibility.Visible;
                // The mark stays "1" when no signed libraries are shown and becomes "2" otherwise,
                // matching the prefixes given to the cells.
                var footnoteEntryRun = new Run("1");
                footnoteEntryRun.BaselineAlignment = BaselineAlignment.Top;
                footnoteEntryRun.FontSize = 8;
                footnoteEntryRun.FontWeight = FontWeights.Bold;

                surgicalGuideConfigurationChangedAfterImportFootnote.Text = "";
                if (properties.HasSignedLibraries)
                {
                    // The margin and the number 2 apply only in the signed case.
                    surgicalGuideConfigurationChangedAfterImportFootnote.Margin = new Thickness(5, 2, 2, 0);
                    footnoteEntryRun.Text = "2";
                }

                surgicalGuideConfigurationChangedAfterImportFootnote.Inlines.Add(footnoteEntryRun);
                surgicalGuideConfigurationChangedAfterImportFootnote.Inlines.Add(new Run(ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ChangedSurgicalGuideConfigurationAfterImport.Footnote"]));
            }

            // Starts at 1 because row 0 is the implant section header.
            var rowIndex = 1;
            AddTextCellEntry(grid, rowIndex, column, item.ToothNumberForDisplay, false);
            AddTextCellEntryWithLineWrap(grid, ++rowIndex, column, item.ImplantModel, false);
            // "1" refers to the signed library footnote unless it is replaced below.
            var footnotePrefix = "1";
            AddTextCellEntry(grid, ++rowIndex, column, item.ImplantManufacturer, false);
            AddTextCellEntry(grid, ++rowIndex, column, item.ImplantArticleNumber, false);
            AddTextCellEntry(grid, ++rowIndex, column, item.ImplantLengthForDisplay, false);
            AddTextCellEntry(grid, ++rowIndex, column, item.ImplantBodyDiameterForDisplay, false);
            AddTextCellEntry(grid, ++rowIndex, column, item.ImplantPlatformDiameterForDisplay, false);
            // The flag and the green colour require a signature that is still consistent after
            // import. For example, a signed implant whose signature became inconsistent is shown
            // in red without the flag.
            AddTextCellEntry(grid, ++rowIndex, column, item.ImplantSignedInfoText, item.ImplantWasSigned && !item.HasInconsistentImplantSignatureAfterImport, footnotePrefix, item.ImplantWasSigned && !item.HasInconsistentImplantSignatureAfterImport ? Brushes.Green : Brushes.Red);
            AddImageCellEntry(grid, ++rowIndex, column, item.ImplantImage, item.ImplantReferenceColor, item.ImplantWasSigned, isImplant: true);

            // Skips the sleeve section header row.
            ++rowIndex;
            // When signed libraries are shown, "1" belongs to them, so a changed sleeve
            // configuration is marked "2".
            if (properties.HasSignedLibraries && item.HasChangedSleeveConfigurationAfterImport)
            {
                footnotePrefix = "2";
            }

            AddTextCellEntryWithLineWrap(grid, ++rowIndex, column, item.SleeveDisplayInformation, item.HasChangedSleeveConfigurationAfterImport, footnotePrefix);
            footnotePrefix = "1";

            if (properties.HasSignedLibraries && item.HasChangedSleeveConfigurationAfterImport)
            {
                footnotePrefix = "2";
            }

            AddTextCellEntry(grid, ++rowIndex, column, item.SleeveModel, item.HasChangedSleeveConfigurationAfterImport, footnotePrefix);
            AddTextCellEntry(grid, ++rowIndex, column, item.SleeveManufacturer, item.HasChangedSleeveConfigurationAfterImport, footnotePrefix);
            AddTextCellEntry(grid, ++rowIndex, column, item.SleeveArticleNumber, item.HasChangedSleeveConfigurationAfterImport, footnotePrefix);
            AddTextCellEntry(grid, ++rowIndex, column, item.SleeveHeightForDisplay, item.HasChangedSleeveConfigurationAfterImport, footnotePrefix);
            AddTextCellEntry(grid, ++rowIndex, column, item.SleeveInnerDiameterForDisplay, item.HasChangedSleeveConfigurationAfterImport, footnotePrefix);

            if (!properties.HasDrillProtocol)
            {
                // Mirrors the offset row condition in AddRowSectionsAndRowHeaders.
                AddTextCellEntry(grid, ++rowIndex, column, item.OffsetSleeveReferenceToImplantReferenceAndToImplantBoneLevelForDisplay, item.HasChangedSleeveConfigurationAfterImport, footnotePrefix);
            }

            if (properties.HasFreelyPositionedSleeves)
            {
                if (item.IsFreelyPositioned)
                {
                    AddTextCellEntry(grid, ++rowIndex, column, item.SleeveReferenceToApicalImplantEndForDisplay, item.HasChangedSleeveConfigurationAfterImport, footnotePrefix);
                }
                else
                {
                    // The filler keeps later rows aligned when other sleeves are freely positioned
                    // but this one is not.
                    AddNotUsedCellEntry(grid, ++rowIndex, column);
                }
            }

            // Combines both marks: signed and changed gives "1, 2", unsigned and changed gives
            // "2", and any other case gives "1".
            footnotePrefix = "1";
            if (properties.HasSignedLibraries && item.SleeveWasSigned && item.HasChangedSleeveConfigurationAfterImport)
            {
                footnotePrefix = "1, 2";
            }
            else if (properties.HasSignedLibraries && !item.SleeveWasSigned && item.HasChangedSleeveConfigurationAfterImport)
            {
                footnotePrefix = "2";
            }

            // The flag is set when the sleeve is signed or changed, but the colour depends only on
            // the signature, so a changed unsigned sleeve is flagged in red.
            AddTextCellEntry(grid, ++rowIndex, column, item.SleeveSignedInfoText, item.SleeveWasSigned || item.HasChangedSleeveConfigurationAfterImport, footnotePrefix, item.SleeveWasSigned ? Brushes.Green : Brushes.Red);
            AddImageCellEntry(grid, ++rowIndex, column, item.SleeveImage, item.SleeveReferenceColor, item.SleeveWasSigned, false, true);

            // Kit rows do not exist in the drill protocol layout, so the column ends here with a
            // pointer to the next page.
            if (properties.HasDrillProtocol)
            {
                AddFullWidthTextCell(grid, ++rowIndex, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolStepsPage.SeeNextPageForSurgicalProtocol"], 1, true);
                return;
            }

            // Skips the kit section header row.
            ++rowIndex;
            footnotePrefix = "1";
            if (properties.HasSignedLibraries && item.HasChangedKitConfigurationAfterImport)
            {
                footnotePrefix = "2";
            }

            // A generic kit with a freely positioned sleeve shows a hint to select a kit instead
            // of the drill details.
            if (item.IsGenericKitSelected && item.IsFreelyPositioned)
            {
                AddTextCellEntry(grid, ++rowIndex, column, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.UserHintToSelectKitIfGenericKitWasSelected"], item.HasChangedKitConfigurationAfterImport, footnotePrefix);
            }
            else
            {
                AddTextCellEntryWithLineWrap(grid, ++rowIndex, column, item.DrillDisplayInformation, item.HasChangedKitConfigurationAfterImport, footnotePrefix);
            }

            AddTextCellEntry(grid, ++rowIndex, column, item.DrillArticleName, item.HasChangedKitConfigurationAfterImport, footnotePrefix);
            AddTextCellEntry(grid, ++rowIndex, column, item.DrillManufacturer, item.HasChangedKitConfigurationAfterImport, footnotePrefix);
            AddTextCellEntry(grid, ++rowIndex, column, item.DrillArticleNumber, item.HasChangedKitConfigurationAfterImport, footnotePrefix);

            // For a freely positioned sleeve, a single note replaces the drill length, diameter,
            // colour and handle rows.
            if (item.IsFreelyPositioned)
            {
                footnotePrefix = "1";
                if (properties.HasSignedLibraries && item.KitWasSigned && item.HasChangedKitConfigurationAfterImport)
                {
                    footnotePrefix = "1, 2";
                }
                else if (properties.HasSignedLibraries && !item.KitWasSigned && item.HasChangedKitConfigurationAfterImport)
                {
                    footnotePrefix = "2";
                }

                ++rowIndex;
                // Spans from the drill length row up to, but not including, the last row. For
                // example, with 29 rows and rowIndex 26, it spans 29 − 26 − 1 = 2 rows (26 and
                // 27).
                var numberOfRowsToSpan = grid.RowDefinitions.Count - rowIndex - 1; // cell spanning the remaining rows
                AddTextCellEntry(grid, rowIndex, column, ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ManuallySelectedDrillLengthDueToFreelyPositionedSleeve"], false, footnotePrefix, null, TextAlignment.Center, string.Empty, numberOfRowsToSpan, true);
                // Lands on the last row, the library integrity row, which is filled without a
                // further increment.
                rowIndex += numberOfRowsToSpan;
                if (item.IsGenericKitSelected)
                {
                    // Overwrites the item's own KitSignedInfoText with the not-available text; the
                    // false flag leaves it without a mark or colour.
                    item.KitSignedInfoText = ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
                    AddTextCellEntry(grid, rowIndex, column, item.KitSignedInfoText, false);
                }
                else
                {
                    AddTextCellEntry(grid, rowIndex, column, item.KitSignedInfoText, item.KitWasSigned || item.HasChangedKitConfigurationAfterImport, footnotePrefix, item.KitWasSigned ? Brushes.Green : Brushes.Red);
                }
            }
            else
            {
                // Length and diameter rows use "2" when signed libraries are shown and the kit
                // changed, and "1" otherwise.
                footnotePrefix = "1";
                if (properties.HasSignedLibraries && item.HasChangedKitConfigurationAfterImport)
                {
                    footnotePrefix = "2";
                }
                AddTextCellEntry(grid, ++rowIndex, column, item.DrillLengthForDisplay, item.HasChangedKitConfigurationAfterImport, footnotePrefix);
                AddTextCellEntry(grid, ++rowIndex, column, item.DrillDiameterForDisplay, item.HasChangedKitConfigurationAfterImport, footnotePrefix);

                // No not-used filler is added here. A null colour leaves the cell empty when the
                // colour row exists.
                if (item.DrillColor != null)
                {
                    // A colour cell is added whenever the drill has a colour; the row is skipped
                    // only when there is no colour but the colour row exists.
                    AddColorCellEntry(grid, ++rowIndex, column, item.DrillColor);
                }
                else if (properties.HasDrillColors)
                {
                    ++rowIndex;
                }

                if (properties.HasDrillHandles)
                {
                    // A blank description counts as no handle, which produces the not-used branch.
                    if (!string.IsNullOrWhiteSpace(item.DrillHandleDescription))
                    {
                        AddTextCellEntry(grid, ++rowIndex, column, item.DrillHandleDescription, item.HasChangedKitConfigurationAfterImport, footnotePrefix);
                        AddTextCellEntry(grid, ++rowIndex, column, item.DrillHandleOuterDiameterForDisplay, item.HasChangedKitConfigurationAfterImport, footnotePrefix);
                        AddTextCellEntry(grid, ++rowIndex, column, item.DrillHandleInnerDiameterForDisplay, item.HasChangedKitConfigurationAfterImport, footnotePrefix);
                        AddTextCellEntry(grid, ++rowIndex, column, item.DrillHandleDepthOffsetForDisplay, item.HasChangedKitConfigurationAfterImport, footnotePrefix);
                        if (item.DrillHandleIcon != null)
                        {
                            // The icon is placed without a reference colour.
                            AddImageCellEntry(grid, ++rowIndex, column, item.DrillHandleIcon, null, true);
                        }
                        else if (properties.HasDrillHandleIcons)
                        {
                            // No icon for this drill, but the table has an icon row, so the row is
                            // left empty to keep the integrity row aligned.
                            ++rowIndex;
                        }
                    }
                    else
                    {
                        // Four fillers match the four handle rows. The icon row, if present, is left empty.
                        AddNotUsedCellEntry(grid, ++rowIndex, column);
                        AddNotUsedCellEntry(grid, ++rowIndex, column);
                        AddNotUsedCellEntry(grid, ++rowIndex, column);
                        AddNotUsedCellEntry(grid, ++rowIndex, column);
                        if (properties.HasDrillHandleIcons)
                        {
                            ++rowIndex;
                        }
                    }
                }

                // Same mark combination as the sleeve integrity row, here based on the kit
                // signature and kit changes.
                footnotePrefix = "1";
                if (properties.HasSignedLibraries && item.KitWasSigned && item.HasChangedKitConfigurationAfterImport)
                {
                    footnotePrefix = "1, 2";
                }
                else if (properties.HasSignedLibraries && !item.KitWasSigned && item.HasChangedKitConfigurationAfterImport)
                {
                    footnotePrefix = "2";
                }
                // A generic kit has no signature to report, so the not-available text replaces the
                // item's value, as in the freely positioned branch.
                if (item.IsGenericKitSelected)
                {
                    item.KitSignedInfoText = ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
                    AddTextCellEntry(grid, ++rowIndex, column, item.KitSignedInfoText, false);
                }
                else
                {
                    // As with the sleeve, a changed unsigned kit is flagged but shown in red.
                    AddTextCellEntry(grid, ++rowIndex, column, item.KitSignedInfoText, item.KitWasSigned || item.HasChangedKitConfigurationAfterImport, footnotePrefix, item.KitWasSigned ? Brushes.Green : Brushes.Red);
                }
            }
        }
    }
}
