/*
 * Relays file-found events from the static AutoImporter event to registered listeners. Registering
 * a listener adds it once, attaches this service to the static event on the first registration,
 * and then asks the application's main window to run its auto-importer trigger checks for that
 * listener. Each event goes to every registered listener not marked disposed, looping over a copy
 * of the list so a listener may unregister from inside its callback. Dispose detaches from the
 * static event and removes all listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib
{
    /// <summary>
    /// Simple service to distribute information about found files by an auto-importer singleton instance
    /// </summary>
    public class AutoImporterNotificationService : IAutoImporterNotificationService
    {
        /// <summary>
        /// Listeners in registration order; the Contains check in RegisterAutoImportListener keeps
        /// a listener from being added twice.
        /// </summary>
        private List<IAutoImporterServiceListener> _listeners = new List<IAutoImporterServiceListener>();
        /// <summary>
        /// Set on the first registration and cleared by Dispose, so the handler is attached and
        /// detached only once.
        /// </summary>
        private bool _autoImporterTriggerChecksEventSubscribed = false;

        public void Dispose()
        {
            if (!_autoImporterTriggerChecksEventSubscribed)
            {
                return;
            }
            AutoImporter.OnAutoImporterFileEvent -= AutoImporter_OnAutoImporterFileEvent;
            foreach (var item in _listeners.ToList())
            {
                UnRegister(item);
            }
            _autoImporterTriggerChecksEventSubscribed = false;
        }

        public List<AutoImporter> RegisterAutoImportListener(IAutoImporterServiceListener listener, bool allowRaiseEventsNow)
        {
            if (listener == null || listener.BaseWasDisposed)
            {
                return null;
            }
            if (!_listeners.Contains(listener))
            {
                _listeners.Add(listener);
            }
            if (!_autoImporterTriggerChecksEventSubscribed)
            {
                // Removing the handler before adding it means it can never be attached twice to
                // the static event.
                AutoImporter.OnAutoImporterFileEvent -= AutoImporter_OnAutoImporterFileEvent;
                AutoImporter.OnAutoImporterFileEvent += AutoImporter_OnAutoImporterFileEvent;
                _autoImporterTriggerChecksEventSubscribed = true;
            }

            // When the main window does not implement IDentalCADWindow, null is returned, but the
            // listener stays registered and still receives later file events.
            var mainWindow = System.Windows.Application.Current.MainWindow as IDentalCADWindow;
            if (mainWindow == null)
            {
                return null;
            }
            return mainWindow.AutoImporterTriggerChecks(listener, allowRaiseEventsNow);
        }

        public void UnRegister(IAutoImporterServiceListener listener)
        {
            _listeners.Remove(listener);
        }

        private void AutoImporter_OnAutoImporterFileEvent(List<AutoImporter.FoundFileInfo> foundFiles)
        {
            foreach (var item in _listeners.ToList())
            {
                if (item != null && !item.BaseWasDisposed)
                {
                    item.OnAutoImporterFilesArrived(foundFiles);
                }
            }
        }
    }
}
