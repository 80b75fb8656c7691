/*
 * Builds a WPF report page that shows the project notes and, when it is given a jaw with planning
 * data, three tables of DICOM patient, study and series details. Each table has one column for the
 * first head scan and one each for the static-jaw and moving-jaw prosthesis datasets. The control
 * is its own DataContext and raises PropertyChanged, so the XAML bindings follow the notes text,
 * the dataset-presence flags and the data-issue flags. The Jaw constructor chains through the
 * notes constructor and the parameterless one, so components exist before it sets the flags and
 * calls ExtractAndAddDicomInformation. That method builds each table row by calling one getter per
 * source series. Every getter returns the translated "not available" text when the series, its
 * study or patient, or the field is missing.
 */
using DentalConfig;
using DentalConfigControl.Resources;
using DentalData;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;


namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageContent
{
    /// <summary>
    /// Interaction logic for ProjectNotesPageContent.xaml
    /// </summary>
    public partial class ProjectNotesPageContent : UserControl, DentalHelperLib.PlanningReport.Interfaces.IContentInfo, INotifyPropertyChanged
    {
        #region nested properties

        /// <summary>
        /// Starts empty; the string constructor always replaces it with the given notes or, for
        /// null or empty notes, a translated placeholder.
        /// </summary>
        private string _notes = string.Empty;
        public string Notes 
        {
            get
            {
                return _notes;
            }
            set
            {
                _notes = value;
                // Raised after the field is stored, so a binding that reacts to the event reads
                // the new value.
                RaisePropertyChanged("Notes");
            }
        }

        /// <summary>
        /// The three collections are get-only and created once, so bindings keep the same instance
        /// and learn of new rows through the collection's own change events rather than
        /// PropertyChanged. Nothing in this class clears them, so each successful call to
        /// ExtractAndAddDicomInformation appends another set of rows.
        /// </summary>
        private ObservableCollection<DicomInformationItemForImplantPlanningReport> _dicomInformationPatient = new ObservableCollection<DicomInformationItemForImplantPlanningReport>();
        public ObservableCollection<DicomInformationItemForImplantPlanningReport> DicomInformationPatient
        {
            get
            {
                return _dicomInformationPatient;
            }
        }

        private ObservableCollection<DicomInformationItemForImplantPlanningReport> _dicomInformationStudy = new ObservableCollection<DicomInformationItemForImplantPlanningReport>();
        public ObservableCollection<DicomInformationItemForImplantPlanningReport> DicomInformationStudy
        {
            get
            {
                return _dicomInformationStudy;
            }
        }

        private ObservableCollection<DicomInformationItemForImplantPlanningReport> _dicomInformationSeries = new ObservableCollection<DicomInformationItemForImplantPlanningReport>();
        public ObservableCollection<DicomInformationItemForImplantPlanningReport> DicomInformationSeries
        {
            get
            {
                return _dicomInformationSeries;
            }
        }

        /// <summary>
        /// Set by the Jaw constructor from the planning data; while false, the constructor reports
        /// no prosthesis issues for the static jaw and does not read its prosthesis info.
        /// </summary>
        private bool _prosthesisDatasetExistsForStaticJaw = false;
        public bool ProsthesisDatasetExistsForStaticJaw
        {
            get
            {
                return _prosthesisDatasetExistsForStaticJaw;
            }
            set
            {
                _prosthesisDatasetExistsForStaticJaw = value;
                RaisePropertyChanged("ProsthesisDatasetExistsForStaticJaw");
            }
        }

        /// <summary>
        /// Moving-jaw counterpart of the static flag; it decides in the same way whether the
        /// moving-jaw issue flag is read from the prosthesis info.
        /// </summary>
        private bool _prosthesisDatasetExistsForMovingJaw = false;
        public bool ProsthesisDatasetExistsForMovingJaw
        {
            get
            {
                return _prosthesisDatasetExistsForMovingJaw;
            }
            set
            {
                _prosthesisDatasetExistsForMovingJaw = value;
                RaisePropertyChanged("ProsthesisDatasetExistsForMovingJaw");
            }
        }

        /// <summary>
        /// Computed on each read with no backing field; each of the three issue setters raises a
        /// change for this name as well, so bindings to it stay current. Example: patient false,
        /// static true, moving false gives true.
        /// </summary>
        public bool HasAnyDicomDataIssues
        {
            get
            {
                return HasPatientDicomDataIssues || HasProsthesisDicomDataIssuesForStaticJaw || HasProsthesisDicomDataIssuesForMovingJaw;
            }
        }

        private bool _hasPatientDicomDataIssues = false;
        public bool HasPatientDicomDataIssues
        {
            get
            {
                return _hasPatientDicomDataIssues;
            }
            set
            {
                _hasPatientDicomDataIssues = value;
                // The combined property is announced together with the individual one, because its
                // value depends on this field.
                RaisePropertyChanged("HasAnyDicomDataIssues");
                RaisePropertyChanged("HasPatientDicomDataIssues");
            }
        }

        private bool _hasProsthesisDicomDataIssuesForStaticJaw = false;
        public bool HasProsthesisDicomDataIssuesForStaticJaw
        {
            get
            {
                return _hasProsthesisDicomDataIssuesForStaticJaw;
            }
            set
            {
                _hasProsthesisDicomDataIssuesForStaticJaw = value;
                // Same pairing as for the patient flag: the combined flag may change whenever this
                // one does.
                RaisePropertyChanged("HasAnyDicomDataIssues");
                RaisePropertyChanged("HasProsthesisDicomDataIssuesForStaticJaw");
            }
        }

        private bool _hasProsthesisDicomDataIssuesForMovingJaw = false;
        public bool HasProsthesisDicomDataIssuesForMovingJaw
        {
            get
            {
                return _hasProsthesisDicomDataIssuesForMovingJaw;
            }
            set
            {
                _hasProsthesisDicomDataIssuesForMovingJaw = value;
                // Same pairing for the moving jaw, the last input of HasAnyDicomDataIssues.
                RaisePropertyChanged("HasAnyDicomDataIssues");
                RaisePropertyChanged("HasProsthesisDicomDataIssuesForMovingJaw");
            }
        }

        #endregion nested properties

        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectNotesPageContent"/> class.
        /// </summary>
        public ProjectNotesPageContent()
        {
            // set datacontext for binding
            DataContext = this; // this is needed for binding to the xaml window

            // DataContext is assigned before InitializeComponent, so bindings created while the
            // XAML loads already have this instance as their source.
            InitializeComponent();
            VisualTreeConfigurator.Walk(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectNotesPageContent"/> class.
        /// </summary>
        /// <param name="notes">The notes.</param>
        public ProjectNotesPageContent(string? notes)
            : this()
        {
            // Null and empty notes are treated alike and both get the translated "no notes" text.
            if (!String.IsNullOrEmpty(notes))
            {
                Notes = notes;
            }
            else
            {
                // get translation
                Notes = ConfigBase.Translation["ImplantPlanningReport.Notes.NoNotes"];
            }

            // ContentInformation is only assigned here; a control built with the parameterless
            // constructor alone leaves it null.
            ContentInformation = ConfigBase.Translation["Report.ProjectNotes"];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectNotesPageContent"/> class.
        /// </summary>
        /// <param name="jaw">The jaw.</param>
        public ProjectNotesPageContent(Jaw jaw)
            : this(jaw?.Notes)
        {
            // Without planning data no flags are set and no DICOM rows are added, so all flags
            // stay false and the tables stay empty; the notes from the chained constructor are
            // still shown.
            if (jaw != null && jaw.ImplantPlanningData != null)
            {
                // Check if DICOM data for patient and prosthesis should be presented
                HasPatientDicomDataIssues = jaw.DicomHeadScans.Any() && jaw.DicomHeadScans[0].HasAnyDetectedDicomDataIssues;
                // These two flags must be set before the issue flags below, because those
                // ternaries read the properties just assigned.
                ProsthesisDatasetExistsForStaticJaw = jaw.ImplantPlanningData.HasProsthesisDICOMInfoForStaticJaw;
                ProsthesisDatasetExistsForMovingJaw = jaw.ImplantPlanningData.HasProsthesisDICOMInfoForMovingJaw;

                // The prosthesis info is only dereferenced when the dataset exists; otherwise the
                // flag is false. Example: a jaw with only a moving-jaw dataset gets false here and
                // a computed value on the next line.
                HasProsthesisDicomDataIssuesForStaticJaw = ProsthesisDatasetExistsForStaticJaw ? jaw.ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.DicomScan.HasAnyDetectedDicomDataIssues : false;
                HasProsthesisDicomDataIssuesForMovingJaw = ProsthesisDatasetExistsForMovingJaw ? jaw.ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw.DicomScan.HasAnyDetectedDicomDataIssues : false;

                // This call checks its input more strictly than the condition above: it also needs
                // a first head scan with a loaded series. Otherwise it throws while a debugger is
                // attached or returns without adding rows.
                ExtractAndAddDicomInformation(jaw);
            }
        }
        #endregion constructor

        #region helper methods

        /// <summary>
        /// Parses the name of the patient.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private string ParsePatientName(string name)
        {
            // Regex.Escape turns the caret into a literal pattern, and a count of 1 replaces only
            // the first match. The first caret becomes ", ", the second a space, and the text from
            // any third caret on is cut off. Example: "Doe^John^Paul^Dr" becomes "Doe,
            // John^Paul^Dr", then "Doe, John Paul^Dr", then "Doe, John Paul". A name with no caret
            // is returned unchanged.
            Regex regex = new Regex(Regex.Escape("^"));
            string parsedName = regex.Replace(name, ", ", 1);
            parsedName = regex.Replace(parsedName, " ", 1);

            // The test is greater than zero, not zero or more, so a caret at the very start would
            // be kept. After one replacement the text starts with ", ", so a caret can only be
            // found later.
            if (parsedName.IndexOf('^') > 0)
            {
                parsedName = parsedName.Remove(parsedName.IndexOf('^'));
            }

            return parsedName;
        }

        /// <summary>
        /// Parses the patient sex.
        /// </summary>
        /// <param name="Sex">The sex.</param>
        /// <returns></returns>
        public static string ParsePatientSex(string Sex)
        {
            // should be only one string of F or M but to be save I limited the output to the first letter
            if (Sex.Count() > 0)
            {
                // Only the first character counts, and the comparison is case-sensitive. Examples:
                // "MALE" gives "M", "O" gives "O", while "f" or "X" give the translated "not
                // available" text.
                if (Sex.ElementAt(0).ToString().Equals("M") || Sex.ElementAt(0).ToString().Equals("F") || Sex.ElementAt(0).ToString().Equals("O"))
                {
                    return Sex.ElementAt(0).ToString();
                }
                else
                {
                    // An unknown code is replaced by the same "not available" text the getters use
                    // for missing fields.
                    return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
                }
            }
            else
            {
                // Only an empty input reaches this branch, and it is returned as is.
                // GetPatientSexFromDICOMSeries passes only non-empty text, so it never gets an
                // empty result from here.
                return Sex;
            }
        }

        /// <summary>
        /// Extracts the and add DICOM information.
        /// </summary>
        /// <param name="jaw">The jaw.</param>
        public void ExtractAndAddDicomInformation(Jaw? jaw)
        {
            // check input data
            if (jaw == null || !jaw.DicomHeadScans.Any() || jaw.DicomHeadScans[0] == null || jaw.DicomHeadScans[0].LoadedSeries == null || jaw.ImplantPlanningData == null)
            {
                // Invalid input is an exception only under a debugger; in normal runs the method
                // returns without touching the three collections.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new Exception("Dear developer: Why doesn't valid input data exists to extract DICOM information of patient?");
                }
                else
                {
                    return;
                }
            }

            #region initialize DICOM series
            // After the check above the head-scan series is known to be non-null; the two
            // prosthesis series below are null when their dataset flag is false.
            DentalBaseDotNet.DicomSeries dicomInformationForPatientOnly = jaw.DicomHeadScans[0].LoadedSeries;
            // The dataset flag is read before the info object, so a null series, rather than an
            // exception, reaches the getters, which turn it into "not available".
            DentalBaseDotNet.DicomSeries? dicomInformationForStaticJaw = jaw.ImplantPlanningData.HasProsthesisDICOMInfoForStaticJaw ? jaw.ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.SelectedDicomSeries : null;
            DentalBaseDotNet.DicomSeries? dicomInformationForMovingJaw = jaw.ImplantPlanningData.HasProsthesisDICOMInfoForMovingJaw ? jaw.ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw.SelectedDicomSeries : null;
            #endregion initialize DICOM series

            // Each row is a translated label followed by three values in a fixed order: head scan,
            // static jaw, moving jaw. The XAML columns depend on this order, and the rows appear
            // in the order they are added.
            DicomInformationPatient.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Patient.Name"], GetPatientNameFromDICOMSeries(dicomInformationForPatientOnly), GetPatientNameFromDICOMSeries(dicomInformationForStaticJaw), GetPatientNameFromDICOMSeries(dicomInformationForMovingJaw)));
            DicomInformationPatient.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Patient.ID"], GetPatientIDFromDICOMSeries(dicomInformationForPatientOnly), GetPatientIDFromDICOMSeries(dicomInformationForStaticJaw), GetPatientIDFromDICOMSeries(dicomInformationForMovingJaw)));
            DicomInformationPatient.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Patient.BirthDate"], GetPatientBirthDateFromDICOMSeries(dicomInformationForPatientOnly), GetPatientBirthDateFromDICOMSeries(dicomInformationForStaticJaw), GetPatientBirthDateFromDICOMSeries(dicomInformationForMovingJaw)));
            DicomInformationPatient.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Patient.Gender"], GetPatientSexFromDICOMSeries(dicomInformationForPatientOnly), GetPatientSexFromDICOMSeries(dicomInformationForStaticJaw), GetPatientSexFromDICOMSeries(dicomInformationForMovingJaw)));

            // Study rows read only the series' Study object, so they do not depend on patient data
            // being present.
            DicomInformationStudy.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Study.Description"], GetStudyDescriptionFromDICOMSeries(dicomInformationForPatientOnly), GetStudyDescriptionFromDICOMSeries(dicomInformationForStaticJaw), GetStudyDescriptionFromDICOMSeries(dicomInformationForMovingJaw)));
            DicomInformationStudy.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Study.AcessionNumber"], GetStudyAccessNumberFromDICOMSeries(dicomInformationForPatientOnly), GetStudyAccessNumberFromDICOMSeries(dicomInformationForStaticJaw), GetStudyAccessNumberFromDICOMSeries(dicomInformationForMovingJaw)));
            DicomInformationStudy.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Study.Date"], GetStudyDateTimeFromDICOMSeries(dicomInformationForPatientOnly), GetStudyDateTimeFromDICOMSeries(dicomInformationForStaticJaw), GetStudyDateTimeFromDICOMSeries(dicomInformationForMovingJaw)));

            // Series rows read fields of the series itself and need neither study nor patient.
            DicomInformationSeries.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Series.Modality"], GetSeriesModalityFromDICOMSeries(dicomInformationForPatientOnly), GetSeriesModalityFromDICOMSeries(dicomInformationForStaticJaw), GetSeriesModalityFromDICOMSeries(dicomInformationForMovingJaw)));
            DicomInformationSeries.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Series.Description"], GetSeriesDescriptionFromDICOMSeries(dicomInformationForPatientOnly), GetSeriesDescriptionFromDICOMSeries(dicomInformationForStaticJaw), GetSeriesDescriptionFromDICOMSeries(dicomInformationForMovingJaw)));
            DicomInformationSeries.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Series.Images"], GetImageCountFromDICOMSeries(dicomInformationForPatientOnly), GetImageCountFromDICOMSeries(dicomInformationForStaticJaw), GetImageCountFromDICOMSeries(dicomInformationForMovingJaw)));
            DicomInformationSeries.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Series.ImageType"], GetImageTypeFromDICOMSeries(dicomInformationForPatientOnly), GetImageTypeFromDICOMSeries(dicomInformationForStaticJaw), GetImageTypeFromDICOMSeries(dicomInformationForMovingJaw)));
            DicomInformationSeries.Add(new DicomInformationItemForImplantPlanningReport(ConfigBase.Translation["DicomInformation.Series.Date"], GetSeriesDataTimeFromDICOMSeries(dicomInformationForPatientOnly), GetSeriesDataTimeFromDICOMSeries(dicomInformationForStaticJaw), GetSeriesDataTimeFromDICOMSeries(dicomInformationForMovingJaw)));
        }

        /// <summary>
        /// The getters share one pattern: any missing link in the chain from series to study to
        /// patient, or an empty field, gives the translated "not available" text. So every table
        /// cell always gets a string.
        /// </summary>
        private string GetPatientNameFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null || loadedSeries.Study == null || loadedSeries.Study.Patient == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomPatient? currentPatient = loadedSeries.Study.Patient;
            if (!String.IsNullOrEmpty(currentPatient.PatientName))
            {
                // The raw DICOM name is reformatted by ParsePatientName before display; the other
                // text fields are shown as stored.
                return ParsePatientName(currentPatient.PatientName);
            }
            else
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
        }

        private string GetPatientIDFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null || loadedSeries.Study == null || loadedSeries.Study.Patient == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomPatient? currentPatient = loadedSeries.Study.Patient;
            if (!String.IsNullOrEmpty(currentPatient.ID))
            {
                // The ID is shown exactly as stored, with no trimming or reformatting.
                return currentPatient.ID;
            }
            else
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
        }

        private string GetPatientBirthDateFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null || loadedSeries.Study == null || loadedSeries.Study.Patient == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomPatient? currentPatient = loadedSeries.Study.Patient;
            if (!currentPatient.BirthDate.HasValue)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
            else
            {
                // ToShortDateString formats with the current culture, so the same birth date can
                // look different on other machines.
                return currentPatient.BirthDate.Value.ToShortDateString();
            }

        }

        private string GetPatientSexFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null || loadedSeries.Study == null || loadedSeries.Study.Patient == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomPatient? currentPatient = loadedSeries.Study.Patient;
            if (!String.IsNullOrEmpty(currentPatient.Sex))
            {
                // The value is non-empty here, so ParsePatientSex returns either a one-letter code
                // or "not available".
                return ParsePatientSex(currentPatient.Sex);
            }
            else
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
        }

        private string GetStudyDescriptionFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null || loadedSeries.Study == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomStudy? currentStudy = loadedSeries.Study;
            if (!String.IsNullOrEmpty(currentStudy.Description))
            {
                // Unlike the patient getters, the study getters need only the series and its
                // study.
                return currentStudy.Description;
            }
            else
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
        }

        private string GetStudyAccessNumberFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null || loadedSeries.Study == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomStudy? currentStudy = loadedSeries.Study;
            if (!String.IsNullOrEmpty(currentStudy.AccessionNumber))
            {
                // The accession number is shown as stored; an empty value gives "not available".
                return currentStudy.AccessionNumber;
            }
            else
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
        }

        private string GetStudyDateTimeFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null || loadedSeries.Study == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomStudy? currentStudy = loadedSeries.Study;
            if (!currentStudy.DateTime.HasValue)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
            else
            {
                // Only the date part is shown; the time of the study is dropped by the short date
                // format.
                return currentStudy.DateTime.Value.ToShortDateString();
            }
        }

        private string GetSeriesModalityFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomSeries currentSeries = loadedSeries;
            if (!String.IsNullOrEmpty(currentSeries.Modality))
            {
                // Modality is shown as stored; an empty value gives "not available".
                return currentSeries.Modality;
            }
            else
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
        }

        private string GetSeriesDescriptionFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomSeries currentSeries = loadedSeries;
            if (!String.IsNullOrEmpty(currentSeries.Description))
            {
                // The series description is shown as stored; an empty value gives "not available".
                return currentSeries.Description;
            }
            else
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
        }

        private string GetImageCountFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomSeries currentSeries = loadedSeries;

            // There is no empty-value fallback here, so a series with no images shows "0" rather
            // than "not available".
            return currentSeries.ImageCount.ToString();
        }

        private string GetImageTypeFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomSeries currentSeries = loadedSeries;

            if (!String.IsNullOrEmpty(currentSeries.ImageType))
            {
                // The image type is shown as stored; an empty value gives "not available".
                return currentSeries.ImageType;
            }
            else
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

        }

        private string GetSeriesDataTimeFromDICOMSeries(DentalBaseDotNet.DicomSeries? loadedSeries)
        {
            if (loadedSeries == null)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }

            DentalBaseDotNet.DicomSeries currentSeries = loadedSeries;
            if (!currentSeries.DateTime.HasValue)
            {
                return ConfigBase.Translation["ImplantPlanningReport.Information.NotAvailable"];
            }
            else
            {
                // As with the study date, only the culture-formatted date is shown and the time is
                // dropped.
                return currentSeries.DateTime.Value.ToShortDateString();
            }
        }
        #endregion helper methods


        #region INotifyPropertyChanged members

        /// <summary>
        /// Raised through RaisePropertyChanged by every property setter in this class.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            // The handler is copied to a local before the null check, so a subscriber removed
            // between the check and the call cannot cause a null invocation.
            PropertyChangedEventHandler? handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion INotifyPropertyChanged members

        #region IContentInfo members
        /// <summary>
        /// Serves as the page's content title for IContentInfo; it is a plain auto-property and
        /// raises no change notification.
        /// </summary>
        public string ContentInformation { get; set; }
        #endregion IContentInfo members
    }
}
