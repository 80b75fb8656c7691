/*
 * Holds the options for a processor's async run, plus two disposable scopes that change a
 * processor for a while and put the old state back on Dispose. ProcessorSettingsBackup snapshots
 * AsyncSettings when it is created. On Dispose it writes the snapshot back at once, or, while the
 * responsible async helper is in its running GUI state, parks it in
 * RestoreTheseAsyncSettingsAfterToggle for RestoreAsyncSettingsNow to apply later.
 * TemporaryChangeTeeth swaps the teeth list and flushes the applicable-teeth cache both on entry
 * and on exit. Both scopes hold the processor only weakly, so a collected processor is left alone.
 */
namespace DentalHelperLib
{
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalServices;
    using PdfSharp.Pdf.IO;
    using PdfSharp.Xps;
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing.Printing;
    using System.IO.Compression;
    using System.IO.Packaging;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Net.Security;
    using System.Printing;
    using System.Printing.Interop;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media.Media3D;
    using System.Xml.Serialization;

    public partial class IProcessor : IIProcessor, IDisposable
    {
        public class ProcessorAsyncSettings
        {
            private bool _EnableCancel;

            public bool EnableCancel
            {
                // The getter ORs in EnableCancelIncludingOnPrepareOrAccept, so with that flag
                // true, setting this to false still reads back true.
                get { return _EnableCancel || EnableCancelIncludingOnPrepareOrAccept; }
                set { _EnableCancel = value; }
            }
            private bool _EnableCancelOnAccept;

            public bool EnableCancelOnAccept
            {
                get { return _EnableCancelOnAccept || EnableCancelIncludingOnPrepareOrAccept; }
                set { _EnableCancelOnAccept = value; }
            }

            private bool _EnableCancelOnPrepare;

            public bool EnableCancelOnPrepare
            {
                get { return _EnableCancelOnPrepare || EnableCancelIncludingOnPrepareOrAccept; }
                set { _EnableCancelOnPrepare = value; }
            }
            public bool CancelButtonUsesAsyncAwait { get; set; }
            public bool EnableAccept { get; set; }
            /// <summary>
            /// Setting this true makes EnableCancel, EnableCancelOnAccept and EnableCancelOnPrepare
            /// all read true, whatever their own fields hold.
            /// </summary>
            public bool EnableCancelIncludingOnPrepareOrAccept { get; set; }
            public bool EnableContextMenu { get; set; }
            public bool EnableJawMovement { get; set; }
            public bool EnableJawMovementControls { get; set; }

            public bool EnableTruSmile { get; set; }
            public bool EnableDistanceToAntagonist { get; set; }

            public bool EnableOtherProcessorControls { get; set; }

            public bool EnableViewerObjectInteraction { get; set; }

            public bool EnableSpaceRuler { get; set; }


            public bool KeepBusyControlActive { get; set; }

            public bool RenderCopiesForModifiedParts { get; set; }
            public IEnumerable<ToothPartType> UseRenderCopiesForTheseParts { get; set; }
            public List<Tooth> RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth { get; set; }
            public bool OnlyCreateRenderCopiesForPartsThatChangedSincePrepare { get; set; }
            public bool ShowBusyControlWhileRunning { get; set; }

            public Object ReplaceThisControlWithHelperControlWhileRunning { get; set; }
            public bool DisableAllOtherWhenReplacingWithHelperControl { get; set; }

            /// <summary>
            /// Properties not set here keep their type defaults: EnableAccept and
            /// CancelButtonUsesAsyncAwait are false, and
            /// ReplaceThisControlWithHelperControlWhileRunning and
            /// RenderCopiesRestrictToPartsThatContainAllOfTheseTeeth are null.
            /// </summary>
            public ProcessorAsyncSettings()
            {
                this.EnableCancel = false;
                this.EnableContextMenu = false;
                this.EnableDistanceToAntagonist = false;
                this.EnableJawMovement = true;
                this.EnableTruSmile = true;
                this.EnableOtherProcessorControls = false;
                this.EnableViewerObjectInteraction = false;
                this.EnableSpaceRuler = false;
                this.KeepBusyControlActive = false;
                // This is read from the application settings each time an instance is built, so a
                // later settings change affects only new instances.
                this.RenderCopiesForModifiedParts = DentalData.Config.ApplicationSettings.ProcessorControlsAsyncUseRenderCopiesForModifiedPartsByDefault;
                UseRenderCopiesForTheseParts = new List<ToothPartType> { }; //empty list of ToothPartType
                this.OnlyCreateRenderCopiesForPartsThatChangedSincePrepare = false;
                this.ShowBusyControlWhileRunning = true;
                this.DisableAllOtherWhenReplacingWithHelperControl = true;
                this.EnableJawMovementControls = false;
            }

            public class ProcessorSettingsBackup : IDisposable
            {
                private ProcessorAsyncSettings _settingsBackup;
                /// <summary>
                /// A weak reference, so the backup does not keep the processor alive; if it was
                /// collected, Dispose restores nothing.
                /// </summary>
                private WeakReference<IProcessor> _processor;

                public ProcessorSettingsBackup(IProcessor processor)
                {
                    _processor = new(processor);
                    // MemberwiseClone is shallow: the backup shares the same
                    // UseRenderCopiesForTheseParts list object, so edits made to that list in
                    // place are not undone, while assigning a new list is.
                    _settingsBackup = (ProcessorAsyncSettings)processor.AsyncSettings.MemberwiseClone();
                }

                public void Dispose()
                {
                    if (_processor.TryGetTarget(out var pr))
                    {
                        // During a running GUI state the live settings are not swapped;
                        // RestoreAsyncSettingsNow later applies the parked copy and clears it.
                        if (pr.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun is { IsRunningGUIState: true })
                        {
                            pr.RestoreTheseAsyncSettingsAfterToggle = _settingsBackup;
                        }
                        else
                        {
                            // Nested types may set the outer class's private field, which the
                            // read-only AsyncSettings property does not allow.
                            pr.m_asyncSettings = _settingsBackup;
                        }

                        _processor = null;
                    }
                }
            }
        }


        /// <summary>
        /// <code>using</code> blocks return a disposable object which can change the settings of the processor temporarily. On dispose of the object (leaving the using block) all changes are undone again. The current settings are backupped.
        /// </summary>
        public class TemporaryChangeTeeth : IDisposable
        {
            private List<Tooth> _oldTeeth;

            private WeakReference<IProcessor> _proc;

            public TemporaryChangeTeeth(IProcessor proc, List<Tooth> newTeeth)
            {
                _proc = new(proc);

                // Teeth returns a copy, so later changes to the processor's list do not alter what
                // gets restored; an unset list comes back as an empty one.
                _oldTeeth = proc.Teeth;

                // The setter copies and sorts newTeeth along the jaw; a null list throws here,
                // after _oldTeeth was taken.
                proc.Teeth = newTeeth;

                // ApplicableTeeth caches a result computed from the teeth, so without this flush
                // it would still report the old set.
                proc.ApplicableTeethFlushCache();
            }

            public void Dispose()
            {
                // Clearing _proc below makes a second Dispose do nothing.
                if (_proc != null && _proc.TryGetTarget(out var proc))
                {
                    proc.Teeth = _oldTeeth;

                    proc.ApplicableTeethFlushCache();

                    _proc = null;
                }
            }
        }


        
    }
}
