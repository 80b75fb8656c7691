/*
 * Loads its XAML and exposes the report warning icon from the shared icon table as WarningImage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DentalConfig;

namespace DentalHelperLib.PlanningReport
{
    /// <summary>
    /// Interaction logic for ReportWarningErrorOccurredControl.xaml
    /// </summary>
    public partial class ReportWarningErrorOccurredControl : UserControl
    {
        public ReportWarningErrorOccurredControl()
        {
            InitializeComponent();
        }

        public ImageSource WarningImage => ConfigBase.Icon["ReportWarningErrorOccurredIcon"];
    }
}
