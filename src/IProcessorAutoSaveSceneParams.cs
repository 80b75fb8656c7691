/*
 * Supplies what an autosave of a processor's scene needs: the processor, a file name postfix, a
 * permission flag, the async helper, the window and the jaw.
 */
using System.Windows;
using DentalData;
using DentalProcessors.Models.Interface;

namespace DentalHelperLib;

public interface IProcessorAutoSaveSceneParams
    {
    IIProcessor IProcessor { get; }
    string AutoSaveScenePostFix { get; }

    /// <summary>
    /// Processor internal drive triggering
    /// </summary>
    bool AutoSaveSceneAllowed { get; }

    AsyncAwaitHelper AsyncAwaitHelper { get; }
    IDentalCADWindow IDentalCADWindow { get; }
    IJaw             Jaw              { get; }
    }
