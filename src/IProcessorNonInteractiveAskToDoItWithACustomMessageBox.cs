/*
 * Adds a method that asks through a custom message box owned by a window, with a nullable result.
 */
using System.Windows;

namespace DentalHelperLib;

public interface IProcessorNonInteractiveAskToDoItWithACustomMessageBox : IProcessorNonInteractiveAskToDoIt
    {
    bool? IProcessorNonInteractiveAskToDoItWithCustomMessageBoxNow(Window owningWindow);
    }
