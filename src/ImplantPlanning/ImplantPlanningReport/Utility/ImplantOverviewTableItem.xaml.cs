using System;
using DentalData.ImplantPlanning;
using System.ComponentModel;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DentalConfig;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility
{
	/// <summary>
	/// Interaktionslogik für ImplantOverviewTableItem.xaml
	/// </summary>
	public partial class ImplantOverviewTableItem : UserControl, INotifyPropertyChanged
	{
		private IImplantInformation _implantInformation;

		/// <summary>
		/// The implant's information
		/// </summary>
		public IImplantInformation ImplantInformation { get { return _implantInformation; } set { _implantInformation = value; RaisePropertyChanged( nameof( ImplantInformation ) ); } }

		private BitmapImage _implantImage;

		/// <summary>
		/// The implant's image
		/// </summary>
		public BitmapImage ImplantImage { get { return _implantImage; } set { _implantImage = value; RaisePropertyChanged( nameof( ImplantImage ) ); } }

		/// <summary>
		/// Defaults to false, so a control made with the parameterless constructor shows the
		/// not-available layout.
		/// </summary>
		private bool _isImplantAvailable;

		private int _toothNumber;

		/// <summary>
		/// The tooth number for the not available implant
		/// </summary>
		public int ToothNumber { get { return _toothNumber; } set { _toothNumber = value; RaisePropertyChanged( nameof( ToothNumber ) ); } }

		private string _notAvailableReason;

		/// <summary>
		/// The reason for the not available implant
		/// </summary>
		public string NotAvailableReason { get { return _notAvailableReason; } set { _notAvailableReason = value; RaisePropertyChanged( nameof( NotAvailableReason ) ); } }

		/// <summary>
		/// Returns whether the implant is available or not
		/// </summary>
		public bool IsImplantAvailable { get { return _isImplantAvailable; } set { _isImplantAvailable = value; RaisePropertyChanged( nameof( IsImplantAvailable ) ); } }

		/// <summary>
		/// Get translation
		/// </summary>
		public string TranslationModel { get { return ConfigBase.Translation[ "ImplantPlanningReport.Model" ]; } }

		/// <summary>
		/// Get translation
		/// </summary>
		public string TranslationType { get { return ConfigBase.Translation[ "ImplantPlanningReport.Type" ]; } }

		/// <summary>
		/// Get translation
		/// </summary>
		public string TranslationSubtype { get { return ConfigBase.Translation[ "ImplantPlanningReport.Subtype" ]; } }

		/// <summary>
		/// Get translation
		/// </summary>
		public string TranslationDiameter { get { return ConfigBase.Translation[ "ImplantPlanningReport.Diameter" ]; } }

		/// <summary>
		/// Get translation
		/// </summary>
		public string TranslationLength { get { return ConfigBase.Translation[ "ImplantPlanningReport.Length" ]; } }

		/// <summary>
		/// Get translation
		/// </summary>
		public string TranslationTooth { get { return ConfigBase.Translation[ "ImplantPlanningReport.ToothNumber" ]; } }

		/// <summary>
		/// Get translation
		/// </summary>
		public string TranslationManufacturer { get { return ConfigBase.Translation[ "ImplantPlanningReport.Manufacturer" ]; } }

		/// <summary>
		/// Get translation
		/// </summary>
		public string TranslationNotAvailableReason { get { return ConfigBase.Translation[ "ImplantPlanningReport.NotAvailableReason" ]; } }

		/// <summary>
		/// Get translation
		/// </summary>
		public string ImplantNotAvailableText { get { return ConfigBase.Translation[ "ImplantPlanningReport.ImplantNotAvailable" ]; } }

		/// <summary>
		/// Constructor
		/// </summary>
		public ImplantOverviewTableItem()
		{
			// The XAML binds only to this control's own properties, so the control is its own data
			// context, set before the bindings are built.
			DataContext = this;
			InitializeComponent();
		}

		/// <summary>
		/// Constructor with implant information available
		/// </summary>
		/// <param name="implantInformation">The implant information to display</param>
		/// <param name="img">The implant's image to display</param>
		public ImplantOverviewTableItem( IImplantInformation implantInformation, BitmapImage img ) : this()
		{
			ImplantInformation = implantInformation;
			ImplantImage = img;
			// Both layouts bind to ToothNumber rather than ImplantInformation.ToothNumber, so it
			// is copied here. implantInformation must not be null, or this line throws.
			ToothNumber = implantInformation.ToothNumber;
			// True shows the detail grid through BooleanToVisibility, and the style trigger
			// collapses the not-available grid.
			IsImplantAvailable = true;
		}

		/// <summary>
		/// Constructor with implant not available
		/// </summary>
		/// <param name="toothNumber">The tooth number for the implant not available</param>
		/// <param name="notAvailableReason">The reason for the not available implant</param>
		public ImplantOverviewTableItem( int toothNumber, string notAvailableReason ) : this()
		{
			// False leaves the detail grid collapsed and the not-available grid visible.
			// ImplantInformation stays null, so its bindings show nothing.
			IsImplantAvailable = false;
			ToothNumber = toothNumber;
			NotAvailableReason = notAvailableReason;

			VisualTreeConfigurator.Walk( this );
		}

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Every settable property raises this so its bindings refresh. The Translation properties
		/// never raise it, so their text is read only when the bindings are built.
		/// </summary>
		protected virtual void RaisePropertyChanged( string propertyName ) { if ( this.PropertyChanged != null ) this.PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) ); }
	}
}
