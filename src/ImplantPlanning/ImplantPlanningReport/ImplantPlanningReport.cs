using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DentalConfig;
using DentalData;
using DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility;
using DentalHelperLib.PlanningReport;

namespace DentalHelperLib.ImplantPlanningReport
{
    /// <summary>
    /// Report pages shared by the planning reports: the anchor pin overview and the table of
    /// contents.
    /// </summary>
    public static class ImplantPlanningReport
    {
        /// <summary>
        /// Adds one page with an overview item per anchor pin of the given jaw (all pins for both
        /// jaws) and its table-of-contents entry. Nothing is added when no pin belongs to the jaw.
        /// </summary>
        public static Task AddAnchorPinOverviewPage(ImplantPlanningReportImageCreator imageCreator, PlanningReport.PlanningReport report, List<IndexPageItem> tableOfContents, JawType jawType)
        {
            var pins = ImplantPlanningHelper.AnchorPins.Where(pin => jawType == JawType.BothJaws || pin.JawType == jawType).ToList();
            if (pins.Count == 0)
            {
                return Task.CompletedTask;
            }

            var panel = new StackPanel();
            foreach (var pin in pins)
            {
                panel.Children.Add(new AnchorPinOverviewPageItem(pin, ImageHelper.ConvertToWpfImage(imageCreator.GetAnchorPinOverviewImage(pin, true))));
            }

            var page = new ReportContentPage();
            page.Title = ConfigBase.Translation["ImplantPlanningReport.AnchorPinOverviewHeader"];
            page.SetContent(panel);
            report.AddPage(page);

            tableOfContents.Add(new IndexPageItem((tableOfContents.Count + 1) + ". " + page.Title, report.pages.IndexOf(page) + 1, new List<IndexPageItem>()));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the entries (children indented below their parent) onto the report's second
        /// page, the empty content page the report reserved for them, so the page numbers of the
        /// entries stay valid.
        /// </summary>
        public static void CreateTableOfContents(List<IndexPageItem> tableOfContents, PlanningReport.PlanningReport report)
        {
            if (report.pages.Count < 2 || report.pages[1] is not ReportContentPage page)
            {
                return;
            }

            var panel = new StackPanel();
            AddEntries(panel, tableOfContents, 0);
            page.Title = ConfigBase.Translation["ImplantPlanningReport.TableOfContents"];
            page.SetContent(panel);
        }

        private static void AddEntries(StackPanel panel, IEnumerable<IndexPageItem> items, int level)
        {
            if (items is null)
            {
                return;
            }

            foreach (var item in items)
            {
                var line = new DockPanel { Margin = new Thickness(20 * level, 2, 0, 2) };
                var number = new TextBlock { Text = item.PageNumber.ToString() };
                DockPanel.SetDock(number, Dock.Right);
                line.Children.Add(number);
                line.Children.Add(new TextBlock { Text = item.Description });
                panel.Children.Add(line);
                AddEntries(panel, item.Children, level + 1);
            }
        }
    }
}
