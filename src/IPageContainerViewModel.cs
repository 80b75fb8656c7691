/*
 * Declares a page container lifecycle: Initialize with a processor control, optional flags and a
 * start page index, then Cleanup with the same control.
 */
using System.Windows.Controls;

namespace DentalHelperLib
{
    public interface IPageContainerViewModel
    {
        void Initialize(IProcessorControl processorControl
            , PageInitializationFlags flags = PageInitializationFlags.None, int defaultPageIndex = 0);

        void Cleanup(IProcessorControl processorControl);

        bool HasPendingChanges { get; }
    }
}
