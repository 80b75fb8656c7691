/*
 * A WPF cover page for a surgical guide report that binds to itself. The constructor makes the
 * control its own DataContext, so the XAML reads the patient, practice, project, date and build
 * properties declared here. Callers assign these values, and most setters raise PropertyChanged so
 * the view refreshes. The labels, warning icon and signature visibility are read from
 * configuration each time they are read. CompletePage hands the control itself to the report.
 */
using DentalConfig;
using DentalData.ImplantPlanning;
using DentalHelperLib.PlanningReport.Interfaces;
using DentalHelperLib.SurgicalGuide;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
	public partial class SurgicalGuideReportCoverPage : UserControl, IReportPage, INotifyPropertyChanged
	{
		public string DentistTranslation => ConfigBase.Translation["ImplantPlanningReport.Dentist"];

		public string ImplantologistTranslation => ConfigBase.Translation["ImplantPlanningReport.Implantologist"];

		public bool ErrorOccurredDuringPlanning
		{
			get
			{
				return _errorOccurredDuringPlanning;
			}
			set
			{
				_errorOccurredDuringPlanning = value;
				RaisePropertyChanged("ErrorOccurredDuringPlanning");
			}
		}

		public PdfSharp.PageOrientation Orientation
		{
			get
			{
				return _orientation;
			}
			set
			{
				_orientation = value;
			}
		}

		public System.Windows.Media.ImageSource WarningImage => ConfigBase.Icon["MedicalPrototypeWarningIcon"];

		public string DentalNotation
		{
			get
			{
				return _dentalNotation;
			}
			set
			{
				_dentalNotation = value;
				RaisePropertyChanged("DentalNotation");
			}
		}

		/// <summary>
		/// This inverts the application setting and reads it on every get. No change notification
		/// is raised, so the view only sees the value at the moment it reads it.
		/// </summary>
		public bool ShowSignatureField => !ApplicationSettingsProviderImplantPlanning.Instance.HideSignatureFieldOnCoverPageOfSurgicalGuideReport;

		/// <summary>
		/// These two start as empty strings, while the other text fields stay null until they are
		/// assigned.
		/// </summary>
		private string _subTitle = string.Empty;
		private string _dateOfBirth = string.Empty;

		public SurgicalGuideReportCoverPage()
		{
			// This is set before InitializeComponent so that bindings created while the XAML loads
			// already resolve against this control.
			DataContext = this;
			InitializeComponent();
			// This is assigned after InitializeComponent, so the change it raises reaches bindings
			// that already exist.
			DentalNotation = DentalConfig.I18nProvider.GetUsedDentalNotationAsString();
		}

		/// <summary>
		/// The cover page has no page number: reads return null and assignments are discarded.
		/// </summary>
		public string PageNumber 
		{ 
			get => null; 
			set { } 
		}
		public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				_title = value;
				RaisePropertyChanged("Title");
			}
		}


		public string SubTitle
		{
			get
			{
				return _subTitle;
			}
			set
			{
				_subTitle = value;
				RaisePropertyChanged("SubTitle");
			}
		}


		public string PatientName
		{
			get
			{
				return _patientName;
			}
			set
			{
				_patientName = value;
				RaisePropertyChanged("PatientName");
			}
		}


		public string PracticeName
		{
			get
			{
				return _practiceName;
			}
			set
			{
				_practiceName = value;
				RaisePropertyChanged("PracticeName");
			}
		}


		public string DateOfBirth
		{
			get
			{
				return _dateOfBirth;
			}
			set
			{
				_dateOfBirth = value;
				RaisePropertyChanged("DateOfBirth");
			}
		}


		public string ProjectName
		{
			get
			{
				return _projectName;
			}
			set
			{
				_projectName = value;
				RaisePropertyChanged("ProjectName");
			}
		}


		public string BuildInfo
		{
			get
			{
				return _buildInfo;
			}
			set
			{
				_buildInfo = value;
				RaisePropertyChanged("BuildInfo");
			}
		}


		public string Date
		{
			get
			{
				return _date;
			}
			set
			{
				_date = value;
				RaisePropertyChanged("Date");
			}
		}

		private string _title;
		private string _patientName;
		private string _practiceName;
		private string _projectName;
		private string _date;
		private string _buildInfo;
		private bool _errorOccurredDuringPlanning;
		private PdfSharp.PageOrientation _orientation;
		private string _dentalNotation;

		/// <summary>
		/// This always throws; content reaches this page through its properties instead.
		/// </summary>
		public void SetContent(object content)
		{
			throw new System.NotSupportedException();
		}

		public FrameworkElement CompletePage => this;

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void RaisePropertyChanged(string propertyName)
		{
			// Copying the delegate first means that an unsubscribe between the null check and the
			// call cannot cause a null reference.
			var handler = PropertyChanged;
			handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
