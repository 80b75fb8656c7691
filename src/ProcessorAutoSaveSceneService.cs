/*
 * Saves the current scene to the project directory for a processing step, either by the window's
 * synchronous save or by awaiting its async save. The public synchronous method calls the async
 * one with await disabled. A static counter is raised and lowered around each save call, and while
 * it is above zero any new call returns null without saving. When processor type tags are
 * requested, a step-specific filename postfix is built from translations or type names, and
 * autosave flags choose how an existing file is backed up. After a result that allows continuing,
 * the need-save flags on the jaw and processor are cleared.
 */
using System;
using System.Threading.Tasks;

namespace DentalHelperLib {

    public class ProcessorAutoSaveSceneService : IProcessorAutoSaveSceneService {
        /// <summary>
        /// Static, so it is shared by every instance; it counts saves in progress for the guard in
        /// the async method.
        /// </summary>
        private static int _AutoSaveSceneToProjectDirForProcessorRunning = 0;

        public event EventHandler<AsyncAwaitHelper.AsyncToggledEventArgs> AsyncToggled;
        public static bool AutoSaveSceneToProjectDirForProcessorIsCurrentlyRunning => _AutoSaveSceneToProjectDirForProcessorRunning > 0;

        /// <summary>
        /// True when the main window is closing, or when a helper is present with async disabled; a
        /// null helper alone does not force a synchronous save.
        /// </summary>
        private bool AvoidUsingAwait(AsyncAwaitHelper awaitHelper, IDentalCADWindow dentalCadWindow) {
            return this.IsMainWindowClosingGoingOn(dentalCadWindow) || (awaitHelper != null && awaitHelper.AsyncEnabled == false);
        }

        private bool IsMainWindowClosingGoingOn(IDentalCADWindow dentalCadWindow) {
            return dentalCadWindow is { IsMainWindowClosingGoingOn: true };
        }

        /// <summary>
        /// With useAwait false, DoActualSaveCall reaches no await, so the task is already complete
        /// when GetResult is called.
        /// </summary>
        public bool? AutoSaveSceneToProjectDirForProcessor(IProcessorAutoSaveSceneParams saveSceneParams, bool overwriteUsingProcessorTypeTags = false) {
            return this.AutoSaveSceneToProjectDirForProcessorAsync(saveSceneParams, overwriteUsingProcessorTypeTags, false).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns null when nothing was attempted (missing params, window or jaw, a save already
        /// running, or autosave not allowed), false when the save result does not allow continuing,
        /// and true otherwise.
        /// </summary>
        public async Task<bool?> AutoSaveSceneToProjectDirForProcessorAsync(IProcessorAutoSaveSceneParams saveSceneParams, bool overwriteUsingProcessorTypeTags = false, bool useAwait = true, string AutoSaveScenePostfixOrNullForNone = null) {
            if (saveSceneParams == null || saveSceneParams.IDentalCADWindow == null || saveSceneParams.Jaw == null || _AutoSaveSceneToProjectDirForProcessorRunning > 0) {
                return null;
            }
            if (useAwait && this.AvoidUsingAwait(saveSceneParams.AsyncAwaitHelper, saveSceneParams.IDentalCADWindow)) {
                useAwait = false;
            }

            // Without processor tags, the caller's postfix is used unchanged, even if null, and
            // only the merged-parts warning is suppressed.
            string postFix = AutoSaveScenePostfixOrNullForNone;
            SaveSceneFlags flags = SaveSceneFlags.NeverShowSaveSceneWarningThatPartsMustBeSavedUsingMergedPartsNotification;

            if (overwriteUsingProcessorTypeTags) {
                if (!saveSceneParams.AutoSaveSceneAllowed) {
                    return null;
                }
                postFix = this.DeterminePostFix(saveSceneParams, AutoSaveScenePostfixOrNullForNone);
                flags = this.DetermineSaceSceneFlags();
            }

            SaveSceneResult saveSceneResult = await this.DoActualSaveCall(saveSceneParams, useAwait, postFix, flags);

            if (!SaveSceneResultIsOkConverter.AllowContinue(saveSceneResult)) {
                return false;
            }

            // Only an actual save clears the jaw flag; other results that still allow continuing
            // leave it set.
            if (saveSceneResult == SaveSceneResult.SceneWasSaved) {
                saveSceneParams.Jaw.NeedSaveScene = false;
            }

            // Cleared for every continuing result, even when no save happened.
            if (saveSceneParams.IProcessor != null) {
                saveSceneParams.IProcessor.SetJawNeedSaveSceneFlagAfterAccept = false;
            }
            return true;
        }

        private async Task<SaveSceneResult> DoActualSaveCall(IProcessorAutoSaveSceneParams saveSceneParams, bool useAwait, string postFix, SaveSceneFlags flags) {
            AsyncAwaitHelper.TemporarySetRunning context = null;
            DentalBaseDotNet.AsyncOperationWatchDog.TemporarySetLabel contextLabel = null;
            bool wizardRunning = false;
            // The first lambda raises the shared counter and the second lowers it; the using
            // declaration disposes the helper on every exit from this method, including an
            // exception.
            using var alwaysEnd = new GenericDisposableHelper.ActionAlwaysEndWith(
                () => {
                    ++_AutoSaveSceneToProjectDirForProcessorRunning;
                },
                () => {
                    --_AutoSaveSceneToProjectDirForProcessorRunning;
                    // Only the call that raised AsyncToggled with true releases the context and
                    // label and raises it with false, so the two events stay paired.
                    if (wizardRunning) {
                        context?.Dispose();
                        contextLabel?.Dispose();
                        this.AsyncToggled?.Invoke(this, new AsyncAwaitHelper.AsyncToggledEventArgs { IsRunning = false });
                    }
                }
            );
            if (useAwait == false) {
                var result = saveSceneParams.IDentalCADWindow.SaveSceneToProjectDir(false, true, postFix, flags);
                return result.Key;
            }
            // If the helper is already running, nothing is toggled here. With a null helper the
            // event is still raised, but no context or label is created.
            if (saveSceneParams.AsyncAwaitHelper?.IsRunning != true) {
                if (saveSceneParams.AsyncAwaitHelper != null) {
                    context = saveSceneParams.AsyncAwaitHelper.CreateTemporarySetRunning();
                    contextLabel = new DentalBaseDotNet.AsyncOperationWatchDog.TemporarySetLabel(saveSceneParams.AsyncAwaitHelper.WatchDog, this.Translation["AutoSaveSceneOnImportantSteps.WizardLabel"]);
                }
                this.AsyncToggled?.Invoke(this, new AsyncAwaitHelper.AsyncToggledEventArgs { IsRunning = true });
                wizardRunning = true;
            }
            // The running state stays set across this await and is cleared only when alwaysEnd is
            // disposed afterwards.
            var task = await saveSceneParams.IDentalCADWindow.SaveSceneToProjectDirAsync(false, true, postFix, flags, true);
            return task.Key;
        }

        private string DeterminePostFix(IProcessorAutoSaveSceneParams saveSceneParams, string AutoSaveScenePostfixOrNullForNone = null) {
            string postFix = saveSceneParams.AutoSaveScenePostFix;
            if (!string.IsNullOrWhiteSpace(AutoSaveScenePostfixOrNullForNone)) {
                if (string.IsNullOrWhiteSpace(postFix)) {
                    postFix = AutoSaveScenePostfixOrNullForNone;
                } else {
                    postFix += AutoSaveScenePostfixOrNullForNone;
                }
            }
            // Falls back to the processor's type name, or to this object's type name when it is a
            // view model, with the suffix word removed.
            if (postFix == null) {
                if (saveSceneParams.IProcessor != null) {
                    postFix = saveSceneParams.IProcessor.GetType().Name.Replace("Processor", "");
                } else if (saveSceneParams is IProcessorViewModel) {
                    postFix = saveSceneParams.GetType().Name.Replace("ProcessorControl", "");
                }
            }
            // For example, a type named "MarginProcessorNew" gives "MarginNew" and then "Margin".
            if (postFix.EndsWith("New")) {
                postFix = postFix.Substring(0, postFix.Length - 3);
            }

            // A translation of exactly "!" means no postfix at all, so null is returned.
            if (this.Translation.TryTranslate("AutoSaveScenePostfix." + postFix, ref postFix)) {
                if (postFix == "!") {
                    return null;
                }
            } else {
                // With no step translation, the name is lowercased and the global postfix text is
                // appended unless it is already contained.
                string globalPostFix = this.Translation["AutoSaveScenePostfix"].ToLowerInvariant();
                postFix = postFix.ToLowerInvariant();

                if (!postFix.Contains(globalPostFix)) {
                    postFix += globalPostFix;
                }
            }

            // When step-specific names are off and the caller gave no extra postfix, a global
            // translation, if present, replaces the whole postfix, so every step shares one name.
            if (!DentalData.Config.ApplicationSettings.AutoSaveSceneUseStepSpecificNames && string.IsNullOrWhiteSpace(AutoSaveScenePostfixOrNullForNone)) {
                this.Translation.TryTranslate("AutoSaveScenePostfix", ref postFix);
            }

            // The postfix always starts with a dash, so "margin" becomes "-margin".
            if (!postFix.StartsWith("-")) {
                postFix = "-" + postFix;
            }
            return postFix;
        }

        /// <summary>
        /// Autosave mode is always set; the setting decides between overwriting with no backup and
        /// keeping the existing file as a timestamped backup.
        /// </summary>
        private SaveSceneFlags DetermineSaceSceneFlags() {
            SaveSceneFlags flags = SaveSceneFlags.AutoSaveSceneMode | SaveSceneFlags.NeverShowSaveSceneWarningThatPartsMustBeSavedUsingMergedPartsNotification;
            if (DentalData.Config.ApplicationSettings.AutoSaveSceneDiscardTemporaryBackup) {
                flags |= SaveSceneFlags.AlwaysOverwriteWithoutBackup;
            } else {
                flags |= SaveSceneFlags.AlwaysOverwriteBackupExistingByTimeStamp;
            }
            return flags;
        }

        /// <summary>
        /// Settable inside the assembly, so another translation provider can replace the default
        /// from the config base.
        /// </summary>
        internal DentalConfig.ITranslationProvider Translation { get; set; } = DentalConfig.ConfigBase.Translation;
    }
}
