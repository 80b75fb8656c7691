/*
 * WPF report page that shows a list of screenshots for implant planning, binding its XAML to
 * itself and exposing a translated page header through ContentInformation.
 */
using DentalConfig;
using DentalData;
using DentalHelperLib.PlanningReport.Interfaces;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageContent;
public partial class ScreenshotPageContent : UserControl, IContentInfo, INotifyPropertyChanged
{
    /// <summary>
    /// Capacity constant for screenshots on one page.
    /// </summary>
    public const int MaxScreenshotsOnPage = 2;

    private List<ScreenshotItemInformation> _screenshots;
    public List<ScreenshotItemInformation> Screenshots
    {
        get => _screenshots;
        set
        {
            // Replacing the whole list notifies bindings; adding to or removing from the same list
            // does not.
            _screenshots = value;
            RaisePropertyChanged(nameof(Screenshots));
        }
    }

    public ScreenshotPageContent(IEnumerable<ScreenshotItemInformation> screenshots)
    {
        // DataContext and Screenshots are set before InitializeComponent, so the bindings made
        // while the XAML loads already find the list.
        DataContext = this;
        Screenshots = screenshots.ToList();
        InitializeComponent();
        ContentInformation = ConfigBase.Translation["ImplantPlanningReport.ScreenshotPageHeader"];
    }

    public string ContentInformation { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void RaisePropertyChanged(string propertyName)
    {
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
        {
            handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
