/*
 * Code-behind for the surgical guide report's cover page, which serves as its own DataContext and
 * exposes patient, practice, project, caption and image values through change-notifying
 * properties. The constructor sets DataContext before InitializeComponent, so bindings created
 * while the XAML loads resolve against this instance. It then fills DentalNotation and calls
 * VisualTreeConfigurator.Walk. The image-row layout follows two flags, IsDualJawPlanning and
 * IsAnyFixationGuideAvailable. Their setters also notify ShowMovingJawImageRow and ImageRowHeight,
 * because those two values are derived from the flags. As an IReportPage it returns itself as
 * CompletePage, shows no page number and rejects SetContent.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DentalConfig;
using DentalData.ImplantPlanning;
using DentalHelperLib.PlanningReport.Interfaces;
using PdfSharp;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport;

/// <summary>
/// Interaction logic for SurgicalGuideReportCoverPage.xaml
/// </summary>
public partial class SurgicalGuideReportCoverPage : System.Windows.Controls.UserControl, IReportPage, INotifyPropertyChanged
{
    private string _title;
    private string _patientName;
    private string _practiceName;
    private string _projectName;
    private string _date;
    private string _buildInfo;
    private bool _errorOccurredDuringPlanning;
    private PageOrientation _orientation;
    private BitmapImage? _surgicalGuideImageForStaticJaw;
    private BitmapImage? _fixationGuideImageForStaticJaw;
    private BitmapImage? _surgicalGuideImageForMovingJaw;
    private BitmapImage? _fixationGuideImageForMovingJaw;
    /// <summary>
    /// Captions start as empty strings, so the view gets empty text rather than null until they are
    /// set.
    /// </summary>
    private string _surgicalGuideImageCaptionForStaticJaw = string.Empty;
    private string _fixationGuideImageCaptionForStaticJaw = string.Empty;
    private string _surgicalGuideImageCaptionForMovingJaw = string.Empty;
    private string _fixationGuideImageCaptionForMovingJaw = string.Empty;
    private string _dentalNotation;
    private string _subTitle = string.Empty;
    private string _dateOfBirth = string.Empty;
    private bool _isDualJawPlanning;
    private bool _isAnyFixationGuideAvailable;

    public SurgicalGuideReportCoverPage()
    {
        DataContext = this;
        InitializeComponent();
        DentalNotation = I18nProvider.GetUsedDentalNotationAsString();
        // Runs last, once InitializeComponent has built the element tree, so the walk covers the
        // loaded child elements.
        VisualTreeConfigurator.Walk(this);
    }

    public BitmapImage? SurgicalGuideImageForStaticJaw
    {
        get => _surgicalGuideImageForStaticJaw;
        set
        {
            _surgicalGuideImageForStaticJaw = value;
            RaisePropertyChanged(nameof(SurgicalGuideImageForStaticJaw));
        }
    }

    public BitmapImage? FixationGuideImageForStaticJaw
    {
        get => _fixationGuideImageForStaticJaw;
        set
        {
            _fixationGuideImageForStaticJaw = value;
            RaisePropertyChanged(nameof(FixationGuideImageForStaticJaw));
        }
    }

    public BitmapImage? SurgicalGuideImageForMovingJaw
    {
        get => _surgicalGuideImageForMovingJaw;
        set
        {
            _surgicalGuideImageForMovingJaw = value;
            RaisePropertyChanged(nameof(SurgicalGuideImageForMovingJaw));
        }
    }

    public BitmapImage? FixationGuideImageForMovingJaw
    {
        get => _fixationGuideImageForMovingJaw;
        set
        {
            _fixationGuideImageForMovingJaw = value;
            RaisePropertyChanged(nameof(FixationGuideImageForMovingJaw));
        }
    }

    /// <summary>
    /// The translation lookups run on every read and raise no notifications, so they are fixed text
    /// for bindings.
    /// </summary>
    public string DentistTranslation =>
        ConfigBase.Translation["ImplantPlanningReport.Dentist"];

    public string ImplantologistTranslation =>
        ConfigBase.Translation["ImplantPlanningReport.Implantologist"];

    public bool ErrorOccurredDuringPlanning
    {
        get => _errorOccurredDuringPlanning;
        set
        {
            _errorOccurredDuringPlanning = value;
            RaisePropertyChanged(nameof(ErrorOccurredDuringPlanning));
        }
    }

    public PageOrientation Orientation
    {
        get => _orientation;
        // Unlike the other setters, this one raises no change notification, so a later change is
        // not pushed to bindings.
        set => _orientation = value;
    }

    public ImageSource WarningImage => ConfigBase.Icon["MedicalPrototypeWarningIcon"];

    public string DentalNotation
    {
        get => _dentalNotation;
        set
        {
            _dentalNotation = value;
            RaisePropertyChanged(nameof(DentalNotation));
        }
    }

    /// <summary>
    /// Read from the settings singleton on every get; no notification is raised, so a settings
    /// change made while the page is shown does not reach the view.
    /// </summary>
    public bool ShowSignatureField => !ApplicationSettingsProviderImplantPlanning
        .Instance.HideSignatureFieldOnCoverPageOfSurgicalGuideReport;

    public bool IsDualJawPlanning
    {
        get => _isDualJawPlanning;
        set
        {
            _isDualJawPlanning = value;
            RaisePropertyChanged(nameof(IsDualJawPlanning));
            RaisePropertyChanged(nameof(ShowMovingJawImageRow));
            RaisePropertyChanged(nameof(ImageRowHeight));
        }
    }

    public bool ShowMovingJawImageRow
    {
        // True only when both flags are set; it reads the backing fields, so it matches the two
        // setters that notify it.
        get => _isDualJawPlanning && _isAnyFixationGuideAvailable;
    }

    public bool IsAnyFixationGuideAvailable
    {
        get => _isAnyFixationGuideAvailable;
        set
        {
            _isAnyFixationGuideAvailable = value;
            RaisePropertyChanged(nameof(IsAnyFixationGuideAvailable));
            RaisePropertyChanged(nameof(ShowMovingJawImageRow));
            RaisePropertyChanged(nameof(ImageRowHeight));
        }
    }

    public float ImageRowHeight
    {
        // Example: neither flag set gives 300, exactly one set gives 230, and both set gives 200,
        // so each row gets less height as the extra moving-jaw row appears.
        get => !IsDualJawPlanning && !IsAnyFixationGuideAvailable
            ? 300
            : !IsDualJawPlanning || !IsAnyFixationGuideAvailable
                ? 230
                : 200;
    }

    public string SurgicalGuideImageCaptionForStaticJaw
    {
        get => _surgicalGuideImageCaptionForStaticJaw;
        set
        {
            _surgicalGuideImageCaptionForStaticJaw = value;
            RaisePropertyChanged(nameof(SurgicalGuideImageCaptionForStaticJaw));
        }
    }

    public string FixationGuideImageCaptionForStaticJaw
    {
        get => _fixationGuideImageCaptionForStaticJaw;
        set
        {
            _fixationGuideImageCaptionForStaticJaw = value;
            RaisePropertyChanged(nameof(FixationGuideImageCaptionForStaticJaw));
        }
    }

    public string SurgicalGuideImageCaptionForMovingJaw
    {
        get => _surgicalGuideImageCaptionForMovingJaw;
        set
        {
            _surgicalGuideImageCaptionForMovingJaw = value;
            RaisePropertyChanged(nameof(SurgicalGuideImageCaptionForMovingJaw));
        }
    }

    public string FixationGuideImageCaptionForMovingJaw
    {
        get => _fixationGuideImageCaptionForMovingJaw;
        set
        {
            _fixationGuideImageCaptionForMovingJaw = value;
            RaisePropertyChanged(nameof(FixationGuideImageCaptionForMovingJaw));
        }
    }

    /// <summary>
    /// The getter always returns null and the setter discards its value, so the cover page never
    /// carries a page number.
    /// </summary>
    public string PageNumber
    {
        get => null;
        set { }
    }

    public string Title
    {
        get => _title;
        set
        {
            _title = value;
            RaisePropertyChanged(nameof(Title));
        }
    }

    public string SubTitle
    {
        get => _subTitle;
        set
        {
            _subTitle = value;
            RaisePropertyChanged(nameof(SubTitle));
        }
    }

    public string PatientName
    {
        get => _patientName;
        set
        {
            _patientName = value;
            RaisePropertyChanged(nameof(PatientName));
        }
    }

    public string PracticeName
    {
        get => _practiceName;
        set
        {
            _practiceName = value;
            RaisePropertyChanged(nameof(PracticeName));
        }
    }

    public string DateOfBirth
    {
        get => _dateOfBirth;
        set
        {
            _dateOfBirth = value;
            RaisePropertyChanged(nameof(DateOfBirth));
        }
    }

    public string ProjectName
    {
        get => _projectName;
        set
        {
            _projectName = value;
            RaisePropertyChanged(nameof(ProjectName));
        }
    }

    public string BuildInfo
    {
        get => _buildInfo;
        set
        {
            _buildInfo = value;
            RaisePropertyChanged(nameof(BuildInfo));
        }
    }

    public string Date
    {
        get => _date;
        set
        {
            _date = value;
            RaisePropertyChanged(nameof(Date));
        }
    }

    /// <summary>
    /// The cover page's content comes only from its own properties; any call, whatever the
    /// argument, throws NotSupportedException.
    /// </summary>
    public void SetContent(object content) => throw new NotSupportedException();

    /// <summary>
    /// The control itself is the rendered page.
    /// </summary>
    public FrameworkElement CompletePage => this;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// There is no CallerMemberName here, so each setter passes its property name explicitly with
    /// nameof.
    /// </summary>
    protected virtual void RaisePropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
