/*
 * Code-behind of a WPF cover page with a fixed layout that follows the same page contract as the
 * content pages. Its caption labels are filled from the translation table at construction, and its
 * header values are bound to its own properties through change notifications. It shows no page
 * number and accepts no content.
 */
using System.Windows;
using System.Windows.Controls;
using DentalConfig;
using DentalHelperLib.PlanningReport.Interfaces;
using PdfSharp;
using System.ComponentModel;

namespace DentalHelperLib.PlanningReport
{
    /// <summary>
    /// Interaction logic for ReportCoverPage.xaml
    /// </summary>
    public partial class ReportCoverPage : UserControl, IReportPage, INotifyPropertyChanged
    {
        public ReportCoverPage()
        {
            DataContext = this;
            InitializeComponent();

            // Set after InitializeComponent because the named text elements exist only once the
            // XAML is loaded.
            txtPatient.Text = ConfigBase.Translation["Report.Patient"];
            txtProject.Text = ConfigBase.Translation["Report.Project"];
            txtBuild.Text = ConfigBase.Translation["Report.Build"];
            txtDate.Text = ConfigBase.Translation["Report.Date"];
        }

        /// <summary>
        /// Always reads null and discards assignments, so the cover shows no number while still
        /// counting toward the total the other pages display.
        /// </summary>
        public string PageNumber
        {
            get 
            {
                return null;
            }
            set 
            {
            }
        }

        private string _title = "Title";
        public string Title
        {
            get { return _title; }
            set { _title = value; RaisePropertyChanged("Title"); }
        }


        private string _patientName = "PatientName";
        public string PatientName
        {
            get { return _patientName; }
            set { _patientName = value; RaisePropertyChanged("PatientName"); }
        }

        private string _practiceName = "PracticeName";
        public string PracticeName
        {
            get { return _practiceName; }
            set { _practiceName = value; RaisePropertyChanged("PracticeName"); }
        }

        private string _projectName = "ProjectName";
        public string ProjectName
        {
            get { return _projectName; }
            set { _projectName = value; RaisePropertyChanged("ProjectName"); }
        }

        private string _buildInfo = "BuildInfo";
        public string BuildInfo
        {
            get { return _buildInfo; }
            set { _buildInfo = value; RaisePropertyChanged("BuildInfo"); }
        }

        private string _date = "00/00/0000";
        public string Date
        {
            get { return _date; }
            set { _date = value; RaisePropertyChanged("Date"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged(string propertyName) 
        {
            var handler = PropertyChanged;
            if (handler != null) 
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private bool _errorOccurredDuringPlanning;

        public bool ErrorOccurredDuringPlanning
        {
            get { return _errorOccurredDuringPlanning; }
            set { _errorOccurredDuringPlanning = value; RaisePropertyChanged(nameof(ErrorOccurredDuringPlanning)); }
        }

        private PageOrientation _orientation;
        /// <summary>
        /// Raises no notification; read only by the PDF writer when laying out and ticketing the
        /// page.
        /// </summary>
        public PageOrientation Orientation
        {
            get { return _orientation; }
            set { _orientation = value; }
        }

        /// <summary>
        /// The layout is fixed, so every call throws NotSupportedException.
        /// </summary>
        public void SetContent(object content)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// The control itself is what the PDF writer arranges and serializes.
        /// </summary>
        public FrameworkElement CompletePage
        {
            get { return this; }
        }
    }
}
