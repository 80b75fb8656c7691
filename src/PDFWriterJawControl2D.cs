/*
 * Builds the header page for a jaw's 2D screenshots from the project name, the patient name when
 * present and a translated caption, and shows the overlay text and logo from the settings.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DentalConfig;
using DentalData;
using Settings = DentalHelperLib.PDFWriter.Settings;

namespace DentalHelperLib
{
    public partial class PDFWriterJawControl2D : UserControl
    {
        private Jaw _jaw;

        public Jaw Jaw
        {
            get => _jaw;
            set
            {
                _jaw = value;
                UpdateUI();
            }
        }

        private Settings _settings;

        private List<RowDefinition> dynamicallyAddedRows = new List<RowDefinition>();


        public PDFWriterJawControl2D()
        {
            InitializeComponent();

            VisualTreeConfigurator.Walk(this);
        }

        public PDFWriterJawControl2D(Jaw jaw, Settings settings) : this()
        {
            // Set before Jaw because the Jaw setter runs UpdateUI, which reads _settings.
            _settings = settings;

            Jaw = jaw;

            // With project "P" and patient "M" the header reads "P (M) - " plus the translated
            // caption; with no patient name it reads "P - " plus the caption.
            string header = "";
            header += Jaw.ProjectName;
            if (!string.IsNullOrEmpty(Jaw.PatientName))
                header += string.Format(" ({0})", Jaw.PatientName);
            header += " - " + ConfigBase.Translation["PDFPrinter.ScreenshotPage.Header"];
            lHeader.Content = header;
        }

        /// <summary>
        /// Only the overlay is applied here; the jaw's data is not used.
        /// </summary>
        private void UpdateUI()
        {
            if (_settings != null)
            {
                lBuildInfo.Content = _settings.OverlayImageText;
                iBackgroundLogo.Source = _settings.OverlayImage;
            }
        }
    }
}
