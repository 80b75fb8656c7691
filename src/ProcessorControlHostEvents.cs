/*
 * Declares the host-closed handler delegate and a host interface exposing its window, control and
 * title.
 */
using DentalGUIHelper;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib
{
    #region Events

    public delegate void ControlHostClosedHandler(object sender, ControlHostClosedEventArgs e);
    public interface IProcessorControlHost
    {
        public Window ProcessorControlHostWindow { get; }
        public Control ProcessorControlHost { get; }
        public string Title { get; }
    }
    #endregion
}
