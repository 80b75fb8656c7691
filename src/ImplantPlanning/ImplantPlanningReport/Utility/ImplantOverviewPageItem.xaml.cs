/*
 * Code-behind for a report page item that describes the implant planned for one tooth, or shows
 * why a tooth has none. The XAML binds to the control itself, and each setter raises
 * PropertyChanged so those bindings refresh. The constructor taking a PlanningImplant reads the
 * tooth's ImplantConfigSetup to fill the implant colour and legends. For each abutment or
 * interface part present, it copies the model, type and subtype texts, falling back to "N/A".
 * Signature checks on the implant and any present part are combined, and one failing check turns
 * the indicator border red and shows the warning; the bar height is then derived from which parts
 * exist.
 */
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.ImplantPlanning;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility
{
    /// <summary>
    /// Interaction logic for ImplantOverviewPageItem.xaml
    /// </summary>
    public partial class ImplantOverviewPageItem : UserControl, INotifyPropertyChanged
    {
        #region view model

        private PlanningImplant _pimp;
        public PlanningImplant Pimp
        {
            set
            {
                _pimp = value;
                RaisePropertyChanged("Pimp");
            }
            get
            {
                return _pimp;
            }
        }

        public Tooth _tooth;

        /// <summary>
        /// Whenever Pimp is set, this reads through to Pimp.Tooth, so the stored field only takes
        /// effect for items built from a tooth without an implant. The setter raises no change
        /// notification.
        /// </summary>
        public Tooth Tooth
        {
            get
            {
                if (Pimp != null)
                    return Pimp.Tooth;
                
                return _tooth;
            }
            set
            {
                _tooth = value;
            }
        }

        private bool _isImplantAvailable;
        public bool IsImplantAvailable
        {
            set
            {
                _isImplantAvailable = value;
                RaisePropertyChanged("IsImplantAvailable");
            }
            get
            {
                return _isImplantAvailable;
            }
        }

        private bool _isAbutmentAvailable;
        public bool IsAbutmentAvailable
        {
            set
            {
                _isAbutmentAvailable = value;
                RaisePropertyChanged("IsAbutmentAvailable");
            }
            get
            {
                return _isAbutmentAvailable;
            }
        }

        private bool _isInterfaceAvailable;
        public bool IsInterfaceAvailable
        {
            set
            {
                _isInterfaceAvailable = value;
                RaisePropertyChanged("IsInterfaceAvailable");
            }
            get
            {
                return _isInterfaceAvailable;
            }
        }

        private string _notAvailableReason;
        public string NotAvailableReason
        {
            set
            {
                _notAvailableReason = value;
                RaisePropertyChanged("NotAvailableReason");
            }
            get
            {
                return _notAvailableReason;
            }
        }

        private string _toothNumberForDisplay;
        public string ToothNumberForDisplay
        {
            set
            {
                _toothNumberForDisplay = value;
                RaisePropertyChanged("ToothNumberForDisplay");
                // ToothDescription is computed from this value, so its change is raised here too.
                // Without it, bound text would keep the old tooth number.
                RaisePropertyChanged("ToothDescription");
            }
            get
            {
                return _toothNumberForDisplay;
            }
        }

        /// <summary>
        /// Joins the translated word for tooth, a space and the display number. Before the number
        /// is set, the result ends with the space alone.
        /// </summary>
        public string ToothDescription
        {
            get
            {
                return ConfigBase.Translation["Tooth"] + " " + _toothNumberForDisplay;
            }
        }

        BitmapImage _implantImage;
        public BitmapImage ImplantImage
        {
            set
            {
                _implantImage = value;
                RaisePropertyChanged("ImplantImage");
            }
            get
            {
                return _implantImage;
            }
        }

        private double _barHeight;
        public double BarHeight
        {
            set
            {
                _barHeight = value;
                RaisePropertyChanged("BarHeight");
            }
            get
            {
                return _barHeight;
            }
        }

        private string _implantLegendDescription = "";
        public string ImplantLegendDescription
        {
            set
            {
                _implantLegendDescription = value;
                RaisePropertyChanged("ImplantLegendDescription");
            }
            get
            {
                return _implantLegendDescription;
            }
        }

        private string _abdutmentLegendDescription = "";
        public string AbdutmentLegendDescription
        {
            set
            {
                _abdutmentLegendDescription = value;
                RaisePropertyChanged("AbdutmentLegendDescription");
            }
            get
            {
                return _abdutmentLegendDescription;
            }
        }

        private string _topPartLegendDescription = "";
        public string TopPartLegendDescription
        {
            set
            {
                _topPartLegendDescription = value;
                RaisePropertyChanged("TopPartLegendDescription");
            }
            get
            {
                return _topPartLegendDescription;
            }
        }

        /// <summary>
        /// This is the default implant colour, used unless the implant configuration supplies a
        /// reference colour in the content constructor.
        /// </summary>
        private Brush _implantColor = Config.ColorParams.GetColor("ImplantPlanningImplantReportColor").ToBrush();
        public Brush ImplantColor
        {
            set
            {
                _implantColor = value;
                RaisePropertyChanged("ImplantColor");
            }
            get
            {
                return _implantColor;
            }
        }

        /// <summary>
        /// The abutment and interface brushes come only from configuration; no constructor in this
        /// class overrides them.
        /// </summary>
        private Brush _abutmentColor = Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews").ToBrush();
        public Brush AbutmentColor
        {
            set
            {
                _abutmentColor = value;
                RaisePropertyChanged("AbutmentColor");
            }
            get
            {
                return _abutmentColor;
            }
        }

        private Brush _interfaceColor = Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews").ToBrush();
        public Brush InterfaceColor
        {
            set
            {
                _interfaceColor = value;
                RaisePropertyChanged("InterfaceColor");
            }
            get
            {
                return _interfaceColor;
            }
        }

        private ImplantConfig _implantConfig;

        public ImplantConfig ImplantConfig
        {
            get
            {
                return _implantConfig;
            }
            set
            {
                _implantConfig = value;
                RaisePropertyChanged("ImplantConfig");
            }
        }

        private ImplantConfig _abutmentConfig;

        public ImplantConfig AbutmentConfig
        {
            get
            {
                return _abutmentConfig;
            }
            set
            {
                _abutmentConfig = value;
                RaisePropertyChanged("AbutmentConfig");
            }
        }

        private ImplantConfig _interfaceConfig;

        public ImplantConfig InterfaceConfig
        {
            get
            {
                return _interfaceConfig;
            }
            set
            {
                _interfaceConfig = value;
                RaisePropertyChanged("InterfaceConfig");
            }
        }

        private string _abutmentModel;

        public string AbutmentModel
        {
            get
            {
                return _abutmentModel;
            }
            set
            {
                _abutmentModel = value;
                RaisePropertyChanged("AbutmentModel");
            }
        }

        private string _abutmenttype;

        public string AbutmentType
        {
            get
            {
                return _abutmenttype;
            }
            set
            {
                _abutmenttype = value;
                RaisePropertyChanged("AbutmentType");
            }
        }

        private string _abutmentSubtype;

        public string AbutmentSubtype
        {
            get
            {
                return _abutmentSubtype;
            }
            set
            {
                _abutmentSubtype = value;
                RaisePropertyChanged("AbutmentSubtype");
            }
        }

        private string _interfaceModel;

        public string InterfaceModel
        {
            get
            {
                return _interfaceModel;
            }
            set
            {
                _interfaceModel = value;
                RaisePropertyChanged("InterfaceModel");
            }
        }

        private string _interfacetype;

        public string InterfaceType
        {
            get
            {
                return _interfacetype;
            }
            set
            {
                _interfacetype = value;
                RaisePropertyChanged("InterfaceType");
            }
        }

        private string _interfaceSubtype;

        public string InterfaceSubtype
        {
            get
            {
                return _interfaceSubtype;
            }
            set
            {
                _interfaceSubtype = value;
                RaisePropertyChanged("InterfaceSubtype");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            // The handler is copied to a local before the null test, so a subscriber removed
            // between the test and the call cannot leave a null delegate to invoke.
            var eh = this.PropertyChanged;
            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion view model

        /// <summary>
        /// Creates an instance without content. Its to make the xaml designer work.
        /// </summary>
        public ImplantOverviewPageItem()
        {
            // This must run before named elements such as the indicator border are used; both
            // content constructors chain here through this().
            InitializeComponent();
            // Binding to the control itself lets the XAML read the availability flags, legends,
            // colours and part texts declared above.
            this.DataContext = this;
            VisualTreeConfigurator.Walk(this);
        }

        /// <summary>
        /// Expects pimp.Tooth and its ImplantConfigSetup with an ImplantSet to be non-null, since
        /// they are dereferenced directly.
        /// </summary>
        public ImplantOverviewPageItem(PlanningImplant pimp, BitmapImage img) : this()
        {
            Pimp = pimp;
            ImplantImage = img;
            ToothNumberForDisplay = pimp.Tooth.ToothNumberForDisplay;
            // Set to true unconditionally here; only the tooth-and-reason constructor produces an
            // item without an implant.
            IsImplantAvailable = true;

            // This configuration may be null, which the colour guard below allows for.
            ImplantConfig = pimp.Tooth.ImplantConfigSetup.ImplantSet.ImplantConfig;
            // Availability is decided by whether GetConfig finds a configuration for the part.
            // These flags drive the legend choice, the detail sections and the bar height, so they
            // must be set before those steps.
            IsAbutmentAvailable = pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.Abutment) != null;
            IsInterfaceAvailable = pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.Interface) != null;

            // With an abutment, the top part legend uses the CapLegendText entry; otherwise it
            // uses the TiBaseLegendText entry.
            TopPartLegendDescription = IsAbutmentAvailable ?
                ConfigBase.Translation["ImplantPlanningReport.CapLegendText"] : ConfigBase.Translation["ImplantPlanningReport.TiBaseLegendText"];
            ImplantLegendDescription = ConfigBase.Translation["ImplantPlanningReport.ImplantColor"];
            AbdutmentLegendDescription = ConfigBase.Translation["ImplantPlanningReport.AbutmentLegendText"];

            // A null configuration or an Empty reference colour keeps the configured default
            // implant brush.
            if (ImplantConfig != null && ImplantConfig.SelectedReferenceColor != System.Drawing.Color.Empty)
            {
                ImplantColor = ImplantConfig.SelectedReferenceColor.ToBrush();
            }



            // The implant is checked against its configuration, passing the PlanningImplant
            // itself.
            bool implantSet = ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(ImplantConfig, pimp);
            // These start as true, so a part that is absent, or whose configuration comes back
            // null, cannot trigger the warning by itself.
            bool abutmentSet = true;
            bool interfaceSet = true;

            if (IsAbutmentAvailable)
            {
                // GetConfig is queried again rather than reusing the availability test, and the
                // result is null-checked before use.
                AbutmentConfig = pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.Abutment);
                if (AbutmentConfig != null)
                {
                    // Model, type and subtype each fall back to the literal "N/A" when their
                    // selection is null.
                    if (AbutmentConfig.SelectedLibraryEntry != null)
                    {
                        AbutmentModel = AbutmentConfig.SelectedLibraryEntry.DisplayInformation;
                    }
                    else
                    {
                        AbutmentModel = "N/A";
                    }

                    if (AbutmentConfig.SelectedType != null)
                    {
                        AbutmentType = AbutmentConfig.SelectedType.DisplayInformation;
                    }
                    else
                    {
                        AbutmentType = "N/A";
                    }

                    if (AbutmentConfig.SelectedSubtype != null)
                    {
                        AbutmentSubtype = AbutmentConfig.SelectedSubtype.DisplayInformation;
                    }
                    else
                    {
                        AbutmentSubtype = "N/A";
                    }

                    // The abutment is checked with the tooth's abutment part from the tooth
                    // indexer, whereas the implant check passes the PlanningImplant.
                    abutmentSet = ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(AbutmentConfig, pimp.Tooth[ToothPartType.Abutment]);
                }
            }

            if (IsInterfaceAvailable)
            {
                // This mirrors the abutment branch for the interface part, with the same "N/A"
                // fallbacks.
                InterfaceConfig = pimp.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.Interface);
                if (InterfaceConfig != null)
                {
                    if (InterfaceConfig.SelectedLibraryEntry != null)
                    {
                        InterfaceModel = InterfaceConfig.SelectedLibraryEntry.DisplayInformation;
                    }
                    else
                    {
                        InterfaceModel = "N/A";
                    }

                    if (InterfaceConfig.SelectedType != null)
                    {
                        InterfaceType = InterfaceConfig.SelectedType.DisplayInformation;
                    }
                    else
                    {
                        InterfaceType = "N/A";
                    }

                    if (InterfaceConfig.SelectedSubtype != null)
                    {
                        InterfaceSubtype = InterfaceConfig.SelectedSubtype.DisplayInformation;
                    }
                    else
                    {
                        InterfaceSubtype = "N/A";
                    }

                    // The interface is checked against the interface part taken from the tooth
                    // indexer.
                    interfaceSet = ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(InterfaceConfig, pimp.Tooth[ToothPartType.Interface]);
                }
            }
            
            // A single failing check among implant, abutment and interface is enough. For example,
            // a signed implant with an abutment whose check returns false still shows the red
            // border and warning.
            if (!implantSet || !abutmentSet || !interfaceSet)
            {
                singedUnsignedIndicatorBorder.BorderBrush = Brushes.Red;
                unsignedWarningText.Visibility = Visibility.Visible;
            }

            // This must come after the availability flags are set, because the height is derived
            // from them.
            EstimateBarHeightAccordingToSituation();
        }

        /// <summary>
        /// Builds the item for a tooth without an implant. Pimp stays null, so Tooth returns the
        /// stored tooth. No implant configuration is read, no part details or signature checks are
        /// made, and the bar height estimate is not called, so BarHeight stays at its default of 0.
        /// </summary>
        public ImplantOverviewPageItem(Tooth tooth, string notAvailableReason) : this()
        {
            IsImplantAvailable = false;
            Tooth = tooth;
            // Setting this also raises ToothDescription, so the header text is filled for this
            // variant too.
            ToothNumberForDisplay = tooth.ToothNumberForDisplay;
            NotAvailableReason = notAvailableReason;
        }

        /// <summary>
        /// With neither part the height is 145, with only an abutment or only an interface it is
        /// 72, and with both it is 45, so the bar is shorter the more parts are present.
        /// </summary>
        private void EstimateBarHeightAccordingToSituation()
        {
            BarHeight = 145;

            if (IsAbutmentAvailable && IsInterfaceAvailable) {
                BarHeight = 45;
            }
            else if (IsAbutmentAvailable || IsInterfaceAvailable) {
                BarHeight = 72;
            }
        }
    }
}
