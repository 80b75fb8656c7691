using System.Windows;
using System.Windows.Media;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility
{
    /// <summary>
    /// Class to hold information about an object
    /// </summary>
    public class InformationItem
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="description">Description of the Information</param>
        /// <param name="information">Information itself</param>
        public InformationItem(string description, string information)
        {
            Description = description;
            Information = information;
            IsURL = false;
            // The highlight defaults to the theme's body text colour, so an item without a signal
            // colour prints like ordinary text.
            OptionalSignalColor = GetDefaultTextBrush();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="description">Description of the Information</param>
        /// <param name="information">Information itself</param>
        /// <param name="isURL">is the information an URL?</param>
        public InformationItem(string description, string information, bool isURL)
        {
            Description = description;
            Information = information;
            IsURL = isURL;
            OptionalSignalColor = GetDefaultTextBrush();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="description">Description of the Information</param>
        /// <param name="information">Information itself</param>
        /// <param name="optionalSignalColor">Optional color of the information that should be highlighted</param>
        public InformationItem(string description, string information, Brush optionalSignalColor)
        {
            // This overload skips the theme lookup and stores the given brush as is, even null.
            // IsURL keeps its default of false.
            Description = description;
            Information = information;
            OptionalSignalColor = optionalSignalColor;
        }


        private Brush GetDefaultTextBrush()
        {
            // Application.Current is null when no WPF application is running, such as in a host
            // without an App. The lookup is skipped then.
            object defaultColor = System.Windows.Application.Current != null ? System.Windows.Application.Current.TryFindResource("MaterialDesignBody") : null;
            // The resource may exist with a non-Brush value; only a Brush is used, otherwise the
            // fallback applies.
            if (defaultColor != null && defaultColor is Brush)
            {
                return defaultColor as Brush;
            }

            //If no color is set in the style, choose Black as default
            return System.Windows.Media.Brushes.Black;
        }

        /// <summary>
        /// Description of the Information
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Information itself
        /// </summary>
        public string Information { get; set; }

        /// <summary>
        /// Is the Information an URL?
        /// </summary>
        public bool IsURL { get; set; }

        /// <summary>
        /// Optional color of the information that should be highlighted
        /// </summary>
        public Brush OptionalSignalColor { get; set; }
    }
}
