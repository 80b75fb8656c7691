/*
 * Code-behind for a report page item that shows one anchor pin. The constructor that takes a pin
 * and an image fills bindable properties, and the XAML reads them through a DataContext set to the
 * control itself. Each setter stores its value and raises PropertyChanged so bound elements
 * refresh. The implant colour starts as the configured "Fixation" colour and is replaced by the
 * implant configuration's reference colour when one is chosen. A library signature check decides
 * whether the indicator border turns red and the unsigned warning text is shown, and the bar
 * height is set last.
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
    /// Interaction logic for AnchorPinOverviewPageItem.xaml
    /// </summary>
    public partial class AnchorPinOverviewPageItem : UserControl, INotifyPropertyChanged
    {
        #region view model

        private AnchorPin _pin;
        public AnchorPin Pin
        {
            set
            {
                _pin = value;
                RaisePropertyChanged("Pin");
            }
            get
            {
                return _pin;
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

        public string _toothDescription;
        public string ToothDescription
        {
            set
            {
                _toothDescription = value;
                RaisePropertyChanged("ToothDescription");
            }
            get
            {
                return _toothDescription;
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

        /// <summary>
        /// This initializer runs before any constructor body, so every item starts with the
        /// configured Fixation colour even when no implant configuration supplies one.
        /// </summary>
        private Brush _implantColor = Config.ColorParams.GetColor("Fixation").ToBrush();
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

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local before the null test, so a subscriber removed between
        /// the test and the call cannot leave a null delegate to invoke. With no subscribers,
        /// nothing is raised.
        /// </summary>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            var eh = this.PropertyChanged;
            if (eh != null) {
                eh(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion view model

        /// <summary>
        /// Creates an instance without content. Its to make the xaml designer work.
        /// </summary>
        public AnchorPinOverviewPageItem() {
            // This must run before any named element such as the indicator border is touched,
            // which is why the content constructor chains here through this().
            InitializeComponent();
            // Binding to the control itself is what lets the XAML read Pin, ImplantColor,
            // BarHeight and the other properties above.
            this.DataContext = this;
            VisualTreeConfigurator.Walk(this);
        }

        /// <summary>
        /// The pin must be non-null and must reach its anchor pin set through
        /// ArtificialTooth.ImplantConfigSetup, because those members are dereferenced without
        /// checks.
        /// </summary>
        public AnchorPinOverviewPageItem(AnchorPin pin, BitmapImage img) : this() {
            Pin = pin;
            ToothDescription = ConfigBase.Translation["AnchorPin"] + " " + Pin.PinIndexWithArrow;
            ImplantImage = img;

            // This configuration may be null; the colour override below guards for that case.
            ImplantConfig = pin.ArtificialTooth.ImplantConfigSetup.AnchorPinSet.ImplantConfig;
            ImplantLegendDescription = ConfigBase.Translation["ImplantPlanningReport.AnchorPins"] ;
            // Only a chosen colour replaces the default: a null configuration or
            // System.Drawing.Color.Empty keeps the Fixation brush.
            if (ImplantConfig != null && ImplantConfig.SelectedReferenceColor != System.Drawing.Color.Empty)
            {
                ImplantColor = ImplantConfig.SelectedReferenceColor.ToBrush();
            }

            // When the signature check returns false, the frame turns red and the warning text is
            // made visible. When it returns true, both keep their XAML settings.
            if (!ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(ImplantConfig, pin))
            {
                singedUnsignedIndicatorBorder.BorderBrush = Brushes.Red;
                unsignedWarningText.Visibility = Visibility.Visible;
            }

            EstimateBarHeightAccordingToSituation();
        }

        /// <summary>
        /// The bar height is fixed at 145 for every anchor pin item, unlike the implant item, which
        /// lowers it when extra parts are present.
        /// </summary>
        private void EstimateBarHeightAccordingToSituation() {
            BarHeight = 145;
        }
    }
}
