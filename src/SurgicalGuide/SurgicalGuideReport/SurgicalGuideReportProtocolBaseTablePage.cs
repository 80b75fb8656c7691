/*
 * Builds the rows and cells of a printable surgical-protocol table inside a WPF Grid, as a base
 * control that derived report pages call into. Column 0 of the table holds row labels and columns
 * 1 onward hold one entry per implant. Row-header, section and full-width methods append a
 * RowDefinition and then place their label at the given row. Cell methods return without adding
 * anything when that row does not exist yet, so a row's header must be added before its cells.
 * Every cell takes its look from named styles and brushes found through TryFindResource; a missing
 * resource yields null, and WPF defaults apply.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
    public class SurgicalGuideReportProtocolBaseTablePage : UserControl, System.ComponentModel.INotifyPropertyChanged, DentalHelperLib.PlanningReport.Interfaces.IContentInfo
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The CallerMemberName attribute fills propertyName with the calling member's name, so a
        /// property setter can call this with no argument and listeners receive that property's
        /// name.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public string ContentInformation { get; set; }

        /// <summary>
        /// Adds an Auto-height row and a section title spanning the label column plus every implant
        /// column. With 4 implant columns the title spans 5 columns starting at column 0. The
        /// caller passes rowID equal to the current row count so the title lands on the row just
        /// added.
        /// </summary>
        protected void AddNewSection(Grid table, int rowID, int numImplantColumns, string sectionName, GridLength rowHeight = default)
        {
            RowDefinition rowDefinition = new RowDefinition
            {
                Height = GridLength.Auto
            };
            table.RowDefinitions.Add(rowDefinition);
            TextBlock content = new TextBlock
            {
                Text = sectionName,
                Style = TryFindResource("SectionHeaderTextStyle") as Style,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The extra 1 covers the label column at index 0.
            Grid.SetColumnSpan(content, numImplantColumns + 1);
            Grid.SetRow(content, rowID);
            Grid.SetColumn(content, 0);
            table.Children.Add(content);
        }

        /// <summary>
        /// Appends an Auto-height row and puts a wrapping label in column 0 of it. Cells for this
        /// row can be added afterwards with the cell methods, whose row check then passes.
        /// </summary>
        protected void AddNewTextRowHeader(Grid table, int rowID, string rowHeaderName, bool withIndentation = false, GridLength rowHeight = default)
        {
            RowDefinition rowDefinition = new RowDefinition
            {
                Height = GridLength.Auto
            };
            table.RowDefinitions.Add(rowDefinition);
            TextBlock rowHeaderTextBlock = new TextBlock
            {
                Text = rowHeaderName,
                Style = TryFindResource("SectionInformationLabelTextStyle") as Style,
                TextWrapping = TextWrapping.Wrap
            };
            // The 10-unit left margin sets sub-rows visually under a preceding header.
            if(withIndentation) 
                rowHeaderTextBlock.Margin = new Thickness(10,0,0,0);
            Grid.SetRow(rowHeaderTextBlock, rowID);
            Grid.SetColumn(rowHeaderTextBlock, 0);
            table.Children.Add(rowHeaderTextBlock);
        }

        /// <summary>
        /// Places a text cell at an existing row and column, optionally with a subscript footnote
        /// marker and a second line of sub-text. Null colours fall back to the printing brush. The
        /// call is silently skipped when table has no row at rowID, e.g. with rows 0..2 defined a
        /// call for row 3 adds nothing.
        /// </summary>
        protected void AddTextCellEntry(Grid table, int rowID, int columnID, string mainText, bool hasFootnoteNumber = false, string footnoteNumber = "", Brush mainTextColor = null, TextAlignment mainTextAlignment = TextAlignment.Left, string subText = "", int rowSpanning = 1, bool highlightMainText = false, bool highlightSubText = false, Brush subTextColor = null)
        {
            // Guard against cells for rows that no header call has created yet.
            if (table != null && table.RowDefinitions.Count <= rowID) return;

            Brush printingTextBrush = TryFindResource("TextBrushForPrinting") as SolidColorBrush;
            TextBlock mainTextContent = new TextBlock
            {
                Text = mainText,
                Style = TryFindResource("SectionInformationContentTextStyle") as Style,
                Foreground = (mainTextColor != null) ? mainTextColor : printingTextBrush,
                FontWeight = highlightMainText ? FontWeights.Bold : FontWeights.Normal
            };

            // The footnote Run is appended after the Text run, so it renders directly after the
            // main text at 6-point bold subscript.
            if (hasFootnoteNumber)
            {
                Run footnoteRun = new Run(footnoteNumber)
                {
                    BaselineAlignment = BaselineAlignment.Subscript,
                    FontSize = 6,
                    FontWeight = FontWeights.Bold,
                    Foreground = TryFindResource("TextBrushForPrinting") as SolidColorBrush
                };
                mainTextContent.Inlines.Add(footnoteRun);
            }

            // Without sub-text the block goes straight into the table cell; with sub-text both
            // blocks are stacked vertically in a StackPanel and that panel becomes the cell.
            if (string.IsNullOrEmpty(subText))
            {
                Grid.SetRow(mainTextContent, rowID);
                Grid.SetColumn(mainTextContent, columnID);
                table.Children.Add(mainTextContent);
            }
            else
            {
                TextBlock subTextContent = new TextBlock
                {
                    Text = subText,
                    Style = TryFindResource("SectionInformationContentTextStyle") as Style,
                    Foreground = (subTextColor != null) ? subTextColor : printingTextBrush,
                    FontWeight = highlightSubText ? FontWeights.Bold : FontWeights.Normal

                };
                // The StackPanel, not the text blocks, carries the Grid row and column here.
                StackPanel stackPanel = new StackPanel();
                stackPanel.Orientation = Orientation.Vertical;
                stackPanel.Children.Add(mainTextContent);
                stackPanel.Children.Add(subTextContent);
                Grid.SetRow(stackPanel, rowID);
                Grid.SetColumn(stackPanel, columnID);
                table.Children.Add(stackPanel);
            }

            //Special adjustments in the event the subject text field is spanning multiple rows
            if (rowSpanning > 1)
            {
                // Replacing the Style after construction keeps the Foreground and FontWeight set
                // above, because local values take precedence over style setters.
                mainTextContent.Style = TryFindResource("SectionInformationContentTextStyleWithWrap") as Style;
                mainTextContent.Background = Brushes.White;
                Grid.SetRowSpan(mainTextContent, rowSpanning);
                mainTextContent.Margin = new Thickness(1);
                mainTextContent.TextAlignment = TextAlignment.Center;
            }
            else mainTextContent.TextAlignment = mainTextAlignment;
        }

        /// <summary>
        /// Variant of AddTextCellEntry that always uses the wrapping style and the printing brush,
        /// has no sub-text or colour options, and left-aligns the text. Same early return when the
        /// row is not yet defined.
        /// </summary>
        protected void AddTextCellEntryWithLineWrap(Grid table, int rowID, int columnID, string mainText, bool hasFootnoteNumber = false, string footnoteNumber = "")
        {
            if(table != null && table.RowDefinitions.Count <= rowID) return;

            TextBlock mainTextContent = new TextBlock
            {
                Text = mainText,
                Style = TryFindResource("SectionInformationContentTextStyleWithWrap") as Style,
                Foreground = TryFindResource("TextBrushForPrinting") as SolidColorBrush,
                FontWeight = FontWeights.Normal
            };

            if (hasFootnoteNumber)
            {
                Run footnoteRun = new Run(footnoteNumber)
                {
                    BaselineAlignment = BaselineAlignment.Subscript,
                    FontSize = 6,
                    FontWeight = FontWeights.Bold,
                    Foreground = TryFindResource("TextBrushForPrinting") as SolidColorBrush
                };
                mainTextContent.Inlines.Add(footnoteRun);
            }

            Grid.SetRow(mainTextContent, rowID);
            Grid.SetColumn(mainTextContent, columnID);
            table.Children.Add(mainTextContent);
            mainTextContent.TextAlignment = TextAlignment.Left;
        }

        /// <summary>
        /// Appends a row with the caller's height, e.g. a fixed pixel height for a colour swatch.
        /// It adds a vertically centred, wrapping label in column 0.
        /// </summary>
        protected void AddNewColorRowHeader(Grid table, int rowID, string rowHeaderName, GridLength rowHeight)
        {
            RowDefinition rowDefinition = new RowDefinition
            {
                Height = rowHeight
            };
            table.RowDefinitions.Add(rowDefinition);
            TextBlock rowHeaderTextBlock = new TextBlock
            {
                Text = rowHeaderName,
                Style = TryFindResource("SectionInformationLabelTextStyle") as Style,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(rowHeaderTextBlock, rowID);
            Grid.SetColumn(rowHeaderTextBlock, 0);
            table.Children.Add(rowHeaderTextBlock);
        }

        /// <summary>
        /// Same row-and-label layout as AddNewColorRowHeader, here used for rows whose cells hold
        /// images. The explicit rowHeight decides how tall the images can be drawn.
        /// </summary>
        protected void AddNewImageRowHeader(Grid table, int rowID, string rowHeaderName, GridLength rowHeight)
        {
            RowDefinition rowDefinition = new RowDefinition
            {
                Height = rowHeight
            };
            table.RowDefinitions.Add(rowDefinition);
            TextBlock rowHeaderTextBlock = new TextBlock
            {
                Text = rowHeaderName,
                Style = TryFindResource("SectionInformationLabelTextStyle") as Style,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(rowHeaderTextBlock, rowID);
            Grid.SetColumn(rowHeaderTextBlock, 0);
            table.Children.Add(rowHeaderTextBlock);
        }

        /// <summary>
        /// Builds one implant or sleeve cell. An image or a placeholder text sits on the left. A
        /// dock panel on the right holds a colour-code label with a swatch or a "not available"
        /// note, and for implants also a bone-level legend. Unsigned entries get a red warning and
        /// a red frame. Skipped when the row does not exist.
        /// </summary>
        protected void AddImageCellEntry(Grid table, int rowID, int columnID, Image rowImage, System.Drawing.Color? referenceColor, bool wasSigned = true, bool isImplant = false, bool isSleeve = false, VerticalAlignment verticalAlignment = VerticalAlignment.Center, HorizontalAlignment horizontalAlignment = HorizontalAlignment.Left)
        {
            if (table != null && table.RowDefinitions.Count <= rowID) return;
            TextBlock notDefinedTextBlock = null;
            if (rowImage != null)
            {
                // A WPF element can have only one parent, and adding it to another panel while
                // still attached throws. Images reused from an earlier Grid are therefore detached
                // first.
                if (rowImage.Parent != null && rowImage.Parent is Grid)
                    (rowImage.Parent as Grid).Children.Remove(rowImage);
                rowImage.VerticalAlignment = verticalAlignment;
                rowImage.HorizontalAlignment = horizontalAlignment;
                rowImage.Margin = new Thickness(10, 4, 0, 4);
            }
            else
            {
                // Without an image, a translated placeholder text takes the image's place in the
                // left column.
                notDefinedTextBlock = new TextBlock();
                notDefinedTextBlock.Text = DentalConfig.ConfigBase.Translation["SurgicalGuideReport.Placeholder.ImplantInformation.General"];
                notDefinedTextBlock.VerticalAlignment = VerticalAlignment.Center;
                notDefinedTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
            }
            
            TextBlock colorCodeTextBlock = new TextBlock
            {
                Text = DentalConfig.ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.ColorCodeLabel"],
                Style = TryFindResource("SectionInformationContentTextStyle") as Style
            };
            // The colour-code line is still built and docked for other entry kinds, but stays
            // collapsed so it takes no space.
            if (!isImplant && !isSleeve)
                colorCodeTextBlock.Visibility = Visibility.Collapsed;

            DockPanel dockPanel = new DockPanel();
            dockPanel.LastChildFill = true;

            // A swatch is drawn only when a colour is given and its alpha is above 0. A null or
            // fully transparent colour instead appends the translated not-available text to the
            // label.
            if (!(referenceColor.HasValue == true && referenceColor.HasValue == true && referenceColor.Value.A > 0))
            {
                colorCodeTextBlock.Text +=  DentalConfig.ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
                colorCodeTextBlock.VerticalAlignment = VerticalAlignment.Top;
                dockPanel.Children.Add(colorCodeTextBlock);
                DockPanel.SetDock(colorCodeTextBlock, Dock.Top);
            }
            else
            {
                // The swatch converts the System.Drawing colour to a WPF colour and outlines it
                // with the printing brush.
                System.Windows.Shapes.Rectangle colorHighlighter = new System.Windows.Shapes.Rectangle
                {
                    Fill = new SolidColorBrush(DentalConfig.Utils.ColorUtil.ToWPFColor(referenceColor.Value)),
                    Stroke = TryFindResource("TextBrushForPrinting") as SolidColorBrush,
                    Style = (Style)TryFindResource("ColorCodeContentStyle")
                };
                StackPanel stackPanel = new StackPanel();
                stackPanel.Orientation = Orientation.Horizontal;
                stackPanel.VerticalAlignment = VerticalAlignment.Top;
                stackPanel.Children.Add(colorCodeTextBlock);
                stackPanel.Children.Add(colorHighlighter);
                dockPanel.Children.Add(stackPanel);
                DockPanel.SetDock(stackPanel, Dock.Top);
            }

            // The implant legend draws a 20-unit dashed sample line from X 10 to X 30 with 3-on,
            // 1-off dashes, next to a 6-point description. The panel is docked at the bottom of
            // the right-hand dock panel.
            if (isImplant)
            {
                // Looks the colour up on the application's main window rather than on this
                // control, and falls back to black when that resource is missing or is not a
                // Color.
                Color boneLevelLineColour = Application.Current.MainWindow.TryFindResource("LineColorForPrinting") is Color lineColorForPrinting ? lineColorForPrinting : Colors.Black;
                System.Windows.Shapes.Line line = new System.Windows.Shapes.Line
                {
                    Stroke = new SolidColorBrush(boneLevelLineColour),
                    StrokeThickness = 1,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection
                    {
                        3, 1
                    },
                    X1 = 10,
                    X2 = 30,
                    Y1 = 10,
                    Y2 = 10
                };
                TextBlock boneLevelDescription = new TextBlock()
                {
                    Text = DentalConfig.ConfigBase.Translation["SurgicalGuideReport.SurgicalProtocolPage.BoneLevelLabel.v1"],
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    FontSize = 6,
                    Margin = new Thickness(5)
                };
                DockPanel boneLevelExplanationPanel = new DockPanel
                {
                    LastChildFill = true,
                };
                boneLevelExplanationPanel.Children.Add(line);
                boneLevelExplanationPanel.Children.Add(boneLevelDescription);
                DockPanel.SetDock(line, Dock.Left);
                DockPanel.SetDock(boneLevelDescription, Dock.Right);
                dockPanel.Children.Add(boneLevelExplanationPanel);
                DockPanel.SetDock(boneLevelExplanationPanel, Dock.Bottom);

            }
            // Row 0 and column 1 refer to subGrid below, not to the report table, placing the
            // colour and legend panel in the narrow right column.
            Grid.SetRow(dockPanel, 0);
            Grid.SetColumn(dockPanel, 1);
            
            // Star widths 70 and 30 split the cell so the image gets 70 percent. In a
            // 200-unit-wide cell that is 140 units for the image and 60 for the dock panel.
            Grid subGrid = new Grid();
            ColumnDefinition columnDefinition1 = new ColumnDefinition();
            columnDefinition1.Width = new GridLength(70, GridUnitType.Star);
            ColumnDefinition columnDefinition2 = new ColumnDefinition();
            columnDefinition2.Width = new GridLength(30, GridUnitType.Star);
            subGrid.ColumnDefinitions.Add(columnDefinition1);
            subGrid.ColumnDefinitions.Add(columnDefinition2);

            // For unsigned entries subGrid is wrapped in a 2-unit red Border, and the Border, not
            // subGrid, becomes the table cell. The red 8-point notice spans both columns and sits
            // bottom-right over the content.
            if(!wasSigned)
            {
                TextBlock notSignedTextBlock = new TextBlock();
                notSignedTextBlock.Text = DentalConfig.ConfigBase.Translation["ImplantPositioningProcessor.UnsignedLibrary"];
                notSignedTextBlock.FontSize = 8;
                notSignedTextBlock.Foreground = Brushes.Red;
                notSignedTextBlock.FontWeight = FontWeights.SemiBold;
                notSignedTextBlock.Margin = new Thickness(0, 0, 2, 2);
                notSignedTextBlock.VerticalAlignment = VerticalAlignment.Bottom;
                notSignedTextBlock.HorizontalAlignment = HorizontalAlignment.Right;
                if (rowImage != null)
                {
                    Grid.SetRow(rowImage, 0);
                    Grid.SetColumn(rowImage, 0);
                    subGrid.Children.Add(rowImage);
                }
                else
                {
                    Grid.SetRow(notDefinedTextBlock, 0);
                    Grid.SetColumn(notDefinedTextBlock, 0);
                    subGrid.Children.Add(notDefinedTextBlock);
                }
                // No Grid.SetRow or SetColumn call is made for the notice, so it sits at row 0,
                // column 0, and the span of 2 stretches it across the image and the dock panel.
                Grid.SetColumnSpan(notSignedTextBlock, 2);
                subGrid.Children.Add(notSignedTextBlock);
                    
                // The dock panel is added after the notice, so within the same cells it is drawn
                // on top of it.
                subGrid.Children.Add(dockPanel);

                Border border = new Border();
                border.BorderThickness = new Thickness(2);
                border.BorderBrush = Brushes.Red;
                border.Child = subGrid;
                Grid.SetRow(border, rowID);
                Grid.SetColumn(border, columnID);
                table.Children.Add(border);
            }
            else
            {
                // Signed entries put subGrid directly into the table cell, with no frame and no
                // notice.
                if (rowImage != null)
                {
                    Grid.SetRow(rowImage, 0);
                    Grid.SetColumn(rowImage, 0);
                    subGrid.Children.Add(rowImage);
                }
                else
                {
                    Grid.SetRow(notDefinedTextBlock, 0);
                    Grid.SetColumn(notDefinedTextBlock, 0);
                    subGrid.Children.Add(notDefinedTextBlock);
                }
                subGrid.Children.Add(dockPanel);

                Grid.SetRow(subGrid, rowID);
                Grid.SetColumn(subGrid, columnID);
                table.Children.Add(subGrid);
            }
        }

        /// <summary>
        /// Appends an Auto-height row with a plain label in column 0. Unlike AddNewColorRowHeader
        /// the row height follows the content, and the label is neither centred nor wrapped.
        /// </summary>
        protected void AddColorRowHeader(Grid table, int rowID, string rowHeaderName, GridLength rowHeight)
        {
            RowDefinition rowDefinition = new RowDefinition
            {
                Height = GridLength.Auto
            };
            table.RowDefinitions.Add(rowDefinition);
            TextBlock rowHeaderTextBlock = new TextBlock
            {
                Text = rowHeaderName,
                Style = TryFindResource("SectionInformationLabelTextStyle") as Style
            };
            Grid.SetRow(rowHeaderTextBlock, rowID);
            Grid.SetColumn(rowHeaderTextBlock, 0);
            table.Children.Add(rowHeaderTextBlock);
        }

        /// <summary>
        /// Puts a colour swatch filled with the given brush into an existing row and column. The
        /// swatch is outlined in the printing brush and inset 10 units from the left with 4 units
        /// above and below. Skipped when the row has not been added yet.
        /// </summary>
        protected void AddColorCellEntry(Grid table, int rowID, int columnID, Brush rowColor)
        {
            if (table != null && table.RowDefinitions.Count <= rowID) return;
            System.Windows.Shapes.Rectangle colorHighlighter = new System.Windows.Shapes.Rectangle
            {
                Fill = rowColor,
                Style = (Style)TryFindResource("ColorCodeContentStyle"),
                Stroke = TryFindResource("TextBrushForPrinting") as SolidColorBrush,
                StrokeThickness = 1,
                Margin = new Thickness(10, 4, 0, 4)
            };
            Grid.SetRow(colorHighlighter, rowID);
            Grid.SetColumn(colorHighlighter, columnID);
            table.Children.Add(colorHighlighter);
        }

        /// <summary>
        /// Marks a cell as not applicable with a centred "----" on a grey background that stretches
        /// to the cell height. The 1-unit margin keeps the grey off the grid lines.
        /// </summary>
        protected void AddNotUsedCellEntry(Grid table, int rowID, int columnID)
        {
            if (table != null && table.RowDefinitions.Count <= rowID) return;


            TextBlock notUsedTextBlock = new TextBlock();
            notUsedTextBlock.Text = "----";
            // The cast of a missing resource gives null, so the null-coalescing fallback still
            // yields black text.
            notUsedTextBlock.Foreground = (Brush)TryFindResource("TextBrushForPrinting") ?? new SolidColorBrush(Colors.Black);
            notUsedTextBlock.Background = (Brush)TryFindResource("GrayBrush5");
            notUsedTextBlock.TextAlignment = TextAlignment.Center;
            notUsedTextBlock.VerticalAlignment = VerticalAlignment.Stretch;
            notUsedTextBlock.Margin = new Thickness(1);

            Grid.SetRow(notUsedTextBlock, rowID);
            Grid.SetColumn(notUsedTextBlock, columnID);
            table.Children.Add(notUsedTextBlock);
        }

        /// <summary>
        /// Appends an Auto-height row whose single centred, wrapping text spans the label column
        /// and all content columns. With 3 content columns it spans 4 columns from column 0.
        /// </summary>
        protected void AddFullWidthTextCell(Grid table, int rowID, string text, int numberOfContentColumns, bool isBold = false)
        {
            RowDefinition rowDefinition = new RowDefinition
            {
                Height = GridLength.Auto
            };
            table.RowDefinitions.Add(rowDefinition);

            TextBlock textBlock = new TextBlock
            {
                Text = text,
                Style = TryFindResource("SectionInformationContentTextStyle") as Style,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Background = Brushes.White,
                Margin = new Thickness(1),
                Padding = new Thickness(0),
            };
            if (isBold)
            {
                textBlock.FontWeight = FontWeights.Bold;
            }
            Grid.SetRow(textBlock, rowID);
            Grid.SetColumn(textBlock, 0);
            Grid.SetColumnSpan(textBlock, numberOfContentColumns + 1);
            table.Children.Add(textBlock);
        }

        /// <summary>
        /// Fills column 1 of an existing row with a nested grid of text cells separated by vertical
        /// grid lines. No row is added to the table and there is no row check, so the caller must
        /// have added the row already. Only the first maxNumberOfCellsInRow entries are shown.
        /// </summary>
        protected void AddRowWithManyTextCells(Grid table, int rowID, int maxNumberOfCellsInRow, string[] textEntries, GridLength cellWidth)
        {
            CustomGridForSurgicalProtocol rowGrid = new CustomGridForSurgicalProtocol
            {
                ShowCustomGridLines = true,
                GridLineBrush = TryFindResource("LineBrushForPrinting") as Brush,
                GridLineThickness = 1,
                GridLinesVisibilityType = CustomGridForSurgicalProtocol.GridLinesVisiblityTypeEnum.Vertical
            };
            RowDefinition rowDefinition = new RowDefinition
            {
                Height = GridLength.Auto
            };

            rowGrid.RowDefinitions.Add(rowDefinition);

            // Clamp to the smaller count. With 7 entries and a maximum of 5, five columns are
            // created and the last two entries are dropped. An empty array gives a grid with no
            // columns.
            int numMaxCells = (textEntries.Length > maxNumberOfCellsInRow) ? maxNumberOfCellsInRow : textEntries.Length;
            for (int i = 0; i < numMaxCells; i++)
            {
                ColumnDefinition columnDefinition = new ColumnDefinition
                {
                    Width = cellWidth
                };
                rowGrid.ColumnDefinitions.Add(columnDefinition);

                TextBlock rowCellTextBlock = new TextBlock
                {
                    Text = textEntries[i],
                    Style = TryFindResource("SectionInformationContentTextStyle") as Style,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Padding = new Thickness(1)
                };

                Grid.SetColumn(rowCellTextBlock, i);
                rowGrid.Children.Add(rowCellTextBlock);
            }

            Grid.SetRow(rowGrid, rowID);
            // The nested grid occupies only column 1 and does not span the remaining content
            // columns.
            Grid.SetColumn(rowGrid, 1);
            table.Children.Add(rowGrid);
        }

        /// <summary>
        /// Fills column 1 of an existing row with up to maxNumberOfCellsInRow images laid side by
        /// side. The images go in a one-row nested grid whose row height and column widths come
        /// from the caller. Like the text variant it adds no table row and performs no row check.
        /// </summary>
        protected void AddRowWithManyImageCells(Grid table, int rowID, int maxNumberOfCellsInRow, Image[] imageEntries, GridLength cellWidth, System.Drawing.Color? referenceColor, GridLength height, bool wasSigned = true)
        {
            Grid rowGridForImage = new Grid();
            rowGridForImage.Margin = new Thickness(1);
            RowDefinition rowDefinition = new RowDefinition
            {
                Height = height,
            };
            rowGridForImage.RowDefinitions.Add(rowDefinition);

            // Same clamping as the text variant: entries past maxNumberOfCellsInRow are ignored.
            int numMaxCells = (imageEntries.Length > maxNumberOfCellsInRow) ? maxNumberOfCellsInRow : imageEntries.Length;
            for (int i = 0; i < numMaxCells; i++)
            {
                ColumnDefinition columnDefinition = new ColumnDefinition
                {
                    Width = cellWidth,
                };
                rowGridForImage.ColumnDefinitions.Add(columnDefinition);

                // Each image is centred and scaled uniformly to keep its aspect ratio.
                Image entry = imageEntries[i];
                entry.HorizontalAlignment = HorizontalAlignment.Center;
                entry.Stretch = System.Windows.Media.Stretch.Uniform;
                // The numeric part of height becomes each image's Height. For a pixel GridLength
                // of 60, every image is 60 units tall and its width follows from the Uniform
                // stretch.
                entry.Height = height.Value;
                Grid.SetColumn(entry, i);
                rowGridForImage.Children.Add(entry);
            }

            Grid.SetRow(rowGridForImage, rowID);
            Grid.SetColumn(rowGridForImage, 1);
            table.Children.Add(rowGridForImage);
        }
    }
}
