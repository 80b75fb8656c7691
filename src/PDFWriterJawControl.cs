/*
 * Fills a WPF page with a jaw's project data: the project, patient and practice labels, a row for
 * each implant type in use, a preview image and the overlay text and logo from the settings.
 * Assigning Jaw clears what the last build added and runs UpdateUI again. UpdateUI adds rows to
 * gProjectDataContainer and records them in dynamicallyAddedRows, and ClearUI later uses that list
 * to take those rows out again. After every clear and every build, UpdateSize measures and
 * arranges the control at its desired size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DentalConfig;
using DentalData;
using Settings = DentalHelperLib.PDFWriter.Settings;

namespace DentalHelperLib
{
    public partial class PDFWriterJawControl : UserControl
    {
        private Jaw _jaw;

        public Jaw Jaw
        {
            get => _jaw;
            // Every assignment rebuilds the page, even when the same jaw is assigned again; with
            // null only the clear step runs.
            set
            {
                _jaw = value;
                UpdateUI();
            }
        }

        private Settings _settings;

        /// <summary>
        /// Holds only the rows that UpdateUI appended, so ClearUI can remove them and keep the rows
        /// declared in XAML.
        /// </summary>
        private List<RowDefinition> dynamicallyAddedRows = new List<RowDefinition>();


        public PDFWriterJawControl()
        {
            InitializeComponent();

            VisualTreeConfigurator.Walk(this);
        }

        public PDFWriterJawControl(Jaw jaw, Settings settings) : this()
        {
            // _settings is set before Jaw because the Jaw setter runs UpdateUI, which reads
            // _settings for the overlay; with the order reversed, the first build would skip the
            // overlay.
            _settings = settings;

            Jaw = jaw;
        }

        /// <summary>
        /// Resets the text labels and removes the rows listed in dynamicallyAddedRows together
        /// with their children. UpdateUI puts every row it adds in that list.
        /// </summary>
        private void ClearUI()
        {
            lProjectName.Content = "";
            lGeneratedOn.Content = "";
            lPatientName.Content = "";
            lSceneDate.Content = "";

            // The row indices are collected before any row is removed, because removing a
            // RowDefinition shifts the indices of all later rows and children are matched by their
            // Grid.Row.
            var dynamicRowIndices = new HashSet<int>(dynamicallyAddedRows.Select(r => gProjectDataContainer.RowDefinitions.IndexOf(r)));
            // ToList copies the matches first, so removing children does not change the collection
            // while it is being enumerated.
            foreach (UIElement child in gProjectDataContainer.Children.Cast<UIElement>().Where(c => dynamicRowIndices.Contains(Grid.GetRow(c))).ToList())
                gProjectDataContainer.Children.Remove(child);

            foreach (RowDefinition rd in dynamicallyAddedRows)
            {
                gProjectDataContainer.RowDefinitions.Remove(rd);
            }
            dynamicallyAddedRows.Clear();

            UpdateSize();
        }

        private void UpdateUI()
        {
            ClearUI();

            if (Jaw == null)
                return;

            lProjectName.Content = Jaw.ProjectName;
            // The project date and its caption appear only when the nullable modification time has
            // a value.
            if (Jaw.LastModificationTimeProject != null)
            {
                lProjectDate.Content = Jaw.LastModificationTimeProject.Value.ToString();
                lDescrProjectDate.Visibility = Visibility.Visible;
                lProjectDate.Visibility = Visibility.Visible;
            }
            else
            {
                lDescrProjectDate.Visibility = Visibility.Collapsed;
                lProjectDate.Visibility = Visibility.Collapsed;
            }

            // The scene date is always hidden on this page.
            lDescrSceneDate.Visibility = Visibility.Collapsed;
            lSceneDate.Visibility = Visibility.Collapsed;

            if (!string.IsNullOrEmpty(Jaw.PatientName))
            {
                lDescrPatientName.Visibility = Visibility.Visible;
                lPatientName.Visibility = Visibility.Visible;
                lPatientName.Content = Jaw.PatientName;
            }
            else
            {
                lDescrPatientName.Visibility = Visibility.Collapsed;
                lPatientName.Visibility = Visibility.Collapsed;
            }

            if (!string.IsNullOrEmpty(Jaw.PracticeName))
            {
                lDescrPracticeName.Visibility = Visibility.Visible;
                lPracticeName.Visibility = Visibility.Visible;
                lPracticeName.Content = Jaw.PracticeName;
            }
            else
            {
                lDescrPracticeName.Visibility = Visibility.Collapsed;
                lPracticeName.Visibility = Visibility.Collapsed;
            }

            // The generation time is the moment of this rebuild, in the default format of the
            // current culture.
            lGeneratedOn.Content = DateTime.Now.ToString();


            // Teeth without an implant configuration are skipped, and teeth whose selected implant
            // descriptor strings are equal share one group and so one row.
            IEnumerable<IGrouping<string, Tooth>> groupedTeeth = Jaw.Teeth.Where(t => t.ImplantConfig != null)
                .Where(t => t.ImplantConfig != null)
                .GroupBy(t => t.ImplantConfig.DisplayInformationDescriptorForSelected);
            // The header row is added only when at least one group exists; Count runs the query
            // and the foreach below runs it a second time.
            if (groupedTeeth.Count() > 0)
            {
                // New rows use Auto height and are appended at the end, so Count - 1 is always the
                // index of the row just added.
                RowDefinition rd = new RowDefinition();
                rd.Height = GridLength.Auto;
                gProjectDataContainer.RowDefinitions.Add(rd);
                dynamicallyAddedRows.Add(rd);

                var label = new Label();
                label.Content = ConfigBase.Translation["PDFPrinter.ImplantTypes.Header"];
                label.FontSize = 12;
                label.FontWeight = FontWeights.Bold;
                var old = label.Padding;
                label.Padding = new Thickness(0);
                gProjectDataContainer.Children.Add(label);
                Grid.SetRow(label, gProjectDataContainer.RowDefinitions.Count - 1);
                
                foreach (var tig in groupedTeeth)
                {
                    rd = new RowDefinition();
                    rd.Height = GridLength.Auto;
                    gProjectDataContainer.RowDefinitions.Add(rd);
                    dynamicallyAddedRows.Add(rd);

                    WrapPanel wp = new WrapPanel();
                    gProjectDataContainer.Children.Add(wp);
                    Grid.SetRow(wp, gProjectDataContainer.RowDefinitions.Count - 1);
                    Grid.SetColumn(wp, 0);
                    Grid.SetColumnSpan(wp, 2);

                    label = null;
                    // Within a group, teeth are ordered by their extended tooth number and listed
                    // by their display number, with ": " appended before the descriptor label.
                    string listOfTeeth = ListUtils.ListAsString(tig.OrderBy(a => DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(a.ToothNumber)).Select(a => a.ToothNumberForDisplay).ToList(), ", ") + ": ";
                    label = new Label();
                    label.Content = listOfTeeth;
                    {
                        // Thickness is a struct, so the padding is copied, changed and written
                        // back; changing old2.Left by itself would leave the label unchanged.
                        var old2 = label.Padding;
                        old2.Left = 0;
                        label.Padding = old2;
                    }
                    wp.Children.Add(label);

                    label = new Label();
                    // The group key, the implant descriptor, goes to the right of the tooth list
                    // in the same WrapPanel.
                    label.Content = tig.Key;
                    wp.Children.Add(label);
                }
            }

            // The preview sits next to the project file, e.g. project file "case.prj" in directory
            // "Dir" gives "Dir\case-preview.png".
            string projPrevImgPath = Jaw.ProjectDir + "\\" + Path.GetFileNameWithoutExtension(Jaw.ProjectFile) + "-preview.png";
            if (File.Exists(projPrevImgPath))
            {
                BitmapImage bi = null;
                try
                {
                    bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(projPrevImgPath);
                    // IgnoreImageCache rereads the file rather than reusing an earlier decode of
                    // the same URI, and OnLoad reads the whole file during EndInit so no stream
                    // stays open; after Freeze the bitmap cannot change.
                    bi.CreateOptions |= BitmapCreateOptions.IgnoreImageCache;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    if (bi.CanFreeze)
                        bi.Freeze();
                }
                catch { }

                if (bi != null)
                {
                    iPreview.Source = bi;
                    iPreview.Stretch = Stretch.Uniform;
                    // The image fits inside a 400-wide box whose height is reduced by the
                    // control's top margin, and Uniform keeps its aspect ratio.
                    iPreview.Height = 400 - this.Margin.Top;
                    iPreview.Width = 400;
                }
            }

            if (_settings != null)
            {
                lBuildInfo.Content = _settings.OverlayImageText;
                iBackgroundLogo.Source = _settings.OverlayImage;
            }

            // Every Label placed directly in column 0 of the grid loses its left padding, whether
            // it came from XAML or from this build; labels inside the WrapPanels are not direct
            // children and are left alone.
            foreach (var child in gProjectDataContainer.Children)
            {
                if (child is Label)
                {
                    Label l = child as Label;
                    if (Grid.GetColumn(l) == 0)
                    {
                        var old = l.Padding;
                        old.Left = 0;
                        l.Padding = old;
                    }
                }
            }

            UpdateSize();
        }

        /// <summary>
        /// Measuring against infinite space yields the content's natural size, and arranging at
        /// exactly that size gives the control its final layout after each rebuild.
        /// </summary>
        private void UpdateSize()
        {
            this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            this.UpdateLayout();
            var size = this.DesiredSize;
            this.Arrange(new Rect(0, 0, size.Width, size.Height));
        }
    }
}
