using System.Windows;
using System.Windows.Controls;
using DentalGUIHelper;

namespace DentalHelperLib
{
    /// <summary>
    /// Interface for the 'busy-page' control
    /// </summary>
    public interface IAsyncAwaitHelperControl
    {        
        /// <summary>
        /// Binds the busy page to the helper whose work it shows.
        /// </summary>
        void Init(AsyncAwaitHelper asyncHelper);

        /// <summary>
        /// Turns the cancel button on or off
        /// </summary>
        /// <param name="enableOrDisable"></param>
        void ToggleState(bool enableOrDisable);
    }

    /// <summary>
    /// Interface for the 'busy-page' control
    /// </summary>
    public interface IAsyncAwaitHelperControlWithCancelButton : IAsyncAwaitHelperControl
    {       
        /// <summary>
        /// Raised when the user presses cancel; ToggleState(false) turns the button off.
        /// </summary>
        event RoutedEventHandler Canceled;
    }

    /// <summary>
    /// Description and Cancelable are settable, so one busy control can be reused for different
    /// runs.
    /// </summary>
    public interface IBusyControl : IAsyncAwaitHelperControl
    {
        ValvoliaProgressBar ProgressBar { get; }
        UserControl Control { get; }
        string Description { get; set; }
        bool Cancelable { get; set; }
    }
}
