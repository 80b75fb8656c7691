/*
 * Code-behind of a WPF report page that is also its own print visual. It binds its XAML to itself
 * and exposes header fields that raise change notifications, so bound text updates when
 * PlanningReport fills them in. Its body is either content placed in the content area or a UI
 * element that replaces the default layout. PDFReportWriter reads Orientation and arranges
 * CompletePage, which is the control itself, before serializing it.
 */
using System.Windows.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PdfSharp;
using System.ComponentModel;
using DentalConfig;
using DentalHelperLib.PlanningReport.Interfaces;

namespace DentalHelperLib.PlanningReport
{
    /// <summary>
    /// Interaction logic for ReportContentPage.xaml
    /// </summary>
    public partial class ReportContentPage : UserControl, IReportPage, INotifyPropertyChanged
    {
        public ReportContentPage()
        {
            // Set before InitializeComponent so XAML bindings resolve against this instance as
            // soon as they are created.
            DataContext = this;
            InitializeComponent();
            VisualTreeConfigurator.Walk(this);
        }

        public ReportContentPage(IContentInfo info): this()
        {
            // Only the title is taken from the content info; the body must still be set through
            // SetContent.
            Title = info.ContentInformation;
        }

        /// <summary>
        /// Placeholder values like this stay visible until the owning report assigns real ones in
        /// AddPage or AddPageNumbers.
        /// </summary>
        private string _pageNumber = "x/x";
        public string PageNumber
        {
            get { return _pageNumber; }
            set { _pageNumber = value; RaisePropertyChanged("PageNumber"); }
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

        private string _projectName = "ProjectName";
        public string ProjectName
        {
            get { return _projectName; }
            set { _projectName = value; RaisePropertyChanged("ProjectName"); }
        }

        private string _practiceName = "PracticeName";
        public string PracticeName
        {
            get { return _practiceName; }
            set { _practiceName = value; RaisePropertyChanged("PracticeName"); }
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

        private bool _isHeaderVisible = true;
        public bool IsHeaderVisible
        {
            get { return _isHeaderVisible; }
            set { _isHeaderVisible = value; RaisePropertyChanged("IsHeaderVisible"); }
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

        /// <summary>
        /// Raises no change notification; it is read only when the writer arranges and tickets the
        /// page, so it must be set before export.
        /// </summary>
        private PageOrientation _orientation;
        public PageOrientation Orientation
        {
            get { return _orientation; }
            set { _orientation = value; }
        }

        public void SetContent(object content)
        {
            contentArea.Content = content;
        }

        /// <summary>
        /// Hides the default grid and places the element in column 1 of the content grid; the
        /// element must not already have a parent, or Children.Add rejects it.
        /// </summary>
        public void ReplaceUI(UIElement el)
        {
            grdDefaultContent.Visibility = Visibility.Collapsed;
            Grid.SetColumn(el, 1);
            grdContent.Children.Add(el);
        }

        /// <summary>
        /// Returns the control itself, so arranging it for print lays out this same instance.
        /// </summary>
        public FrameworkElement CompletePage
        {
            get { return this; }
        }

        public string AdditionalInformation { get; set; }

        public ImageSource WarningImage => ConfigBase.Icon["MedicalPrototypeWarningIcon"];
    }
}
