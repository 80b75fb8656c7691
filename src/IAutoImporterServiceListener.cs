/*
 * Listener that receives the found files and reports whether its base was disposed.
 */
using System.Collections.Generic;
using static DentalHelperLib.AutoImporter;

namespace DentalHelperLib;

public interface IAutoImporterServiceListener
    {
    bool BaseWasDisposed { get; }
    void OnAutoImporterFilesArrived(List<FoundFileInfo> files);
    }
