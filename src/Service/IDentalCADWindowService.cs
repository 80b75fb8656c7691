/*
 * Supplies the application's main window as an IDentalCADWindow.
 */
using System.Windows;

namespace DentalHelperLib.Service;

public interface IDentalCADWindowService
{
    IDentalCADWindow GetMainWindow();
}
