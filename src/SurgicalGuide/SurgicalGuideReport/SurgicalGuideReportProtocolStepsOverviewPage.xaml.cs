using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using DentalData;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
    /// <summary>
    /// One landscape page of a tooth's drill protocol. Page 0 shows steps 1 to 7, every later
    /// page the next six steps after the last step of the page before, which is shown again.
    /// </summary>
    public partial class SurgicalGuideReportProtocolStepsOverviewPage : UserControl, INotifyPropertyChanged
    {
        private const int StepsPerPage = 7;

        public SurgicalGuideReportProtocolStepsOverviewPage()
        {
            DataContext = this;
            InitializeComponent();
        }

        public SurgicalGuideProtocolInformationItem Item { get; private set; }
        public string PatientName { get; private set; }
        public string ProjectName { get; private set; }
        public JawType JawType { get; private set; }
        public List<DrillProtocolStepInformationItem> Steps { get; private set; } = new List<DrillProtocolStepInformationItem>();

        public void AddInformation(SurgicalGuideProtocolInformationItem item, string patientName, string projectName, JawType jawType, int pageIndex)
        {
            Item = item;
            PatientName = patientName;
            ProjectName = projectName;
            JawType = jawType;
            Steps = item.DrillProtocolStepInformationItems.Skip(pageIndex * (StepsPerPage - 1)).Take(StepsPerPage).ToList();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
