using System;
using System.Collections.Generic;

namespace DentalHelperLib;

public interface IAutoImporterNotificationService : IDisposable
    {
    /// <summary>
    /// Register for or do import right now when autoimporter already belongs to the given service.
    /// </summary>
    /// <param name="listener">Use <== this</param>
    /// <param name="allowRaiseEventsNow">will raise the event then being a waiting auto importer does not belong to the servce</param>
    /// <returns>list of ausoimporters ALREADY scanned for the event</returns>
    List<AutoImporter> RegisterAutoImportListener(IAutoImporterServiceListener listener, bool allowRaiseEventsNow);

    /// <summary>
    /// Counterpart of RegisterAutoImportListener; pass the same listener instance that was
    /// registered.
    /// </summary>
    void UnRegister(IAutoImporterServiceListener listener);
    }
