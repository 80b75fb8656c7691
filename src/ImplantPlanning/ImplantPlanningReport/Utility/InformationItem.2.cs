/*
 * Holds a labelled piece of report information, with a flag marking it as a URL and a brush for
 * its colour. The first two constructors take that brush from the running application's
 * "MaterialDesignBody" resource and fall back to black.
 */
using System.Windows;
using System.Windows.Media;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility {
    public class InformationItem {
        public InformationItem(string description, string information) {
            Description = description;
            Information = information;
            IsURL = false;
            OptionalSignalColor = GetDefaultTextBrush();
        }
        public InformationItem(string description, string information, bool isURL) {
            Description = description;
            Information = information;
            IsURL = isURL;
            OptionalSignalColor = GetDefaultTextBrush();
        }
        /// <summary>
        /// This constructor leaves IsURL at its default of false and stores the given brush
        /// unchanged.
        /// </summary>
        public InformationItem(string description, string information, Brush optionalSignalColor) {
            Description = description;
            Information = information;
            OptionalSignalColor = optionalSignalColor;
        }
        private Brush GetDefaultTextBrush() {
            // Application.Current is null when no WPF application is running, so the resource
            // lookup is skipped and black is returned.
            object tmp = Application.Current != null ? Application.Current.TryFindResource("MaterialDesignBody") : null;
            if (tmp != null && tmp is Brush) {
                return tmp as Brush;
            }
            return Brushes.Black;
        }
        public string Description { get; set; }
        public string Information { get; set; }
        public bool IsURL { get; set; }
        public Brush OptionalSignalColor { get; set; }
    }
}
