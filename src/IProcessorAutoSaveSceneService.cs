using System;
using System.Threading.Tasks;

namespace DentalHelperLib;

public interface IProcessorAutoSaveSceneService
    {
    /// <summary>
    /// Event arguments are the nested AsyncToggledEventArgs type of AsyncAwaitHelper.
    /// </summary>
    event EventHandler<AsyncAwaitHelper.AsyncToggledEventArgs> AsyncToggled;
    
    /// <summary>
    /// Synchronous variant without useAwait or a postfix argument; like the async variant it
    /// returns bool?, so callers must treat null separately from false.
    /// </summary>
    bool? AutoSaveSceneToProjectDirForProcessor(IProcessorAutoSaveSceneParams saveSceneParams,
                                                bool overwriteUsingProcessorTypeTags = false);

    /// <summary>
    /// Asynchronously saves the jaw data of the specified processor to the project's directory.
    /// </summary>
    /// <remarks>The method first validates whether autosaving is permitted for the processor and whether a
    /// project directory is available. If the processor is a single or multiple crown, the save operation is
    /// sequenced after the crown is completed. The method raises events to indicate the start and end of the
    /// operation, updates the window title, and optionally disables or hides autosave controls during the process.
    /// Exceptions during saving are caught and handled internally, ensuring cleanup of UI state and safe completion of
    /// the asynchronous operation.</remarks>
    /// <param name="saveSceneParams">The parameters required to produce a scene for saving.</param>
    /// <param name="overwriteUsingProcessorTypeTags">true to allow overwriting the filename depending on the processor type tag, FIT, MC, SC, etc.; otherwise, false.</param>
    /// <param name="useAwait">true to use the asyncAwaitHelper to set the process IsBusy during the save operation and set a text; otherwise, false.</param>
    /// <param name="AutoSaveScenePostfixOrNullForNone"></param>
    /// <returns>A task that represents the asynchronous save operation. The task result is true if the autosave was completed; otherwise, false.</returns>
    Task<bool?> AutoSaveSceneToProjectDirForProcessorAsync(IProcessorAutoSaveSceneParams saveSceneParams,
                                                           bool                           overwriteUsingProcessorTypeTags        = false,
                                                           bool                           useAwait                               = true,
                                                           string?                        AutoSaveScenePostfixOrNullForNone      = null);
    }
