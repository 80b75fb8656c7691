using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;

namespace DentalHelperLib
{
    /// <summary>
    /// State of the planning views that the planning steps share: the opened views, the current
    /// visualization preset, the user's stored view arrangements and the view events.
    /// </summary>
    public static partial class ImplantPlanningHelper
    {
        /// <summary>
        /// The view objects live in a nested holder, so that ImplantPlanningHelper itself holds no
        /// field of a WPF type.
        /// </summary>
        private static class ViewState
        {
            internal static readonly List<ImplantPlanningView> OpenedViews = new List<ImplantPlanningView>();
            internal static System.Windows.Window DentalCADWindow;
        }

        // The presets sit apart from the views and the window, so that reading them needs no WPF.
        private static class PresetState
        {
            internal static ImplantPlanningVisualizationPreset CurrentPreset;
            internal static ImplantPlanningVisualizationPreset RecoveryPreset;
        }

        /// <summary>
        /// The main window of the host program, owner of the planning's message boxes.
        /// </summary>
        public static System.Windows.Window DentalCADWindow
        {
            get { return ViewState.DentalCADWindow; }
            set { ViewState.DentalCADWindow = value; }
        }

        /// <summary>
        /// The planning views that are open now.
        /// </summary>
        public static List<ImplantPlanningView> OpenedImplantPlanningViews
        {
            get { return ViewState.OpenedViews; }
        }

        /// <summary>
        /// The preset the views are arranged by. Another preset made current is applied to the
        /// opened views and the arrangement change is raised once.
        /// </summary>
        public static ImplantPlanningVisualizationPreset CurrentImplantPlanningVisualizationPreset
        {
            get { return PresetState.CurrentPreset; }
            set
            {
                if (ReferenceEquals(PresetState.CurrentPreset, value))
                    return;
                PresetState.CurrentPreset = value;
                if (value == null)
                    return;
                ApplyCurrentImplantPlanningVisualizationPreset();
                OnArrangementOrFocusChanged(null, value.Arrangement, value.ViewToSetFocusOn);
            }
        }

        /// <summary>
        /// The preset to return to after a temporary one (e.g. the inspection mode).
        /// </summary>
        public static ImplantPlanningVisualizationPreset RecoveryPreset
        {
            get { return PresetState.RecoveryPreset; }
            set { PresetState.RecoveryPreset = value; }
        }

        /// <summary>
        /// Null until a step decides; true while the jaw ridge may be edited.
        /// </summary>
        public static bool? AllowJawRidgeModification { get; set; }

        /// <summary>
        /// Output files that could not be deleted (file names without directory).
        /// </summary>
        public static List<string> NotDeletedTemporaryOutputFiles { get; } = new List<string>();

        public static event OnOpenImplantPlanningViewEventHandler OpenImplantPlanningViewEvent;
        public static event OnCloseImplantPlanningViewEventHandler CloseImplantPlanningViewEvent;
        public static event OnImplantPlanningViewInitializedEventHandler ImplantPlanningViewInitializedEvent;
        public static event OnImplantPlanningViewSettingChangedEventHandler ImplantPlanningViewSettingChangedEvent;
        public static event OnFocusedImplantChangedEventHandler FocusedImplantChangedEvent;
        public static event OnArrangementOrFocusChangedEventHandler ArrangementOrFocusChangedEvent;

        public static void OnOpenImplantPlanningView(object sender, ImplantPlanningEventArgs e)
        {
            OpenImplantPlanningViewEvent?.Invoke(sender, e);
        }

        public static void OnCloseImplantPlanningView(object sender, ImplantPlanningEventArgs e)
        {
            CloseImplantPlanningViewEvent?.Invoke(sender, e);
        }

        public static void OnImplantPlanningViewInitialized()
        {
            ImplantPlanningViewInitializedEvent?.Invoke();
        }

        public static void OnImplantPlanningViewSettingChanged()
        {
            ImplantPlanningViewSettingChangedEvent?.Invoke();
        }

        /// <summary>
        /// Hands each opened view the current preset's settings for its type. The arrangement
        /// change is raised by the callers (the preset's setters and the setter above), once per
        /// change.
        /// </summary>
        public static void ApplyCurrentImplantPlanningVisualizationPreset()
        {
            Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> settings = CurrentImplantPlanningVisualizationPreset?.ImplantPlanningViewSettings;
            if (settings == null)
                return;
            foreach (ImplantPlanningView ipv in OpenedImplantPlanningViews)
            {
                if (settings.TryGetValue(ipv.ImplantPlanningViewType, out ImplantPlanningViewSettingsCollection viewSettings))
                    ipv.ApplySettings(viewSettings);
            }
        }

        public static void OnArrangementOrFocusChanged(object sender, ImplantPlanningViewArrangement arrangement, ImplantPlanningViewType viewToFocus)
        {
            ArrangementOrFocusChangedEvent?.Invoke(sender, new ArrangementOrFocusChangedEventArgs(arrangement, viewToFocus));
        }

        private static PlanningImplant _focusedImplant;

        /// <summary>
        /// The implant the views focus on; setting another one raises FocusedImplantChangedEvent.
        /// </summary>
        public static PlanningImplant FocusedImplant
        {
            get { return _focusedImplant; }
            set
            {
                if (ReferenceEquals(_focusedImplant, value))
                    return;
                _focusedImplant = value;
                FocusedImplantChangedEvent?.Invoke();
            }
        }

        /// <summary>
        /// The first DICOM head scan of the planning jaw, or null.
        /// </summary>
        public static DicomScan PrimaryDicomObject
        {
            get { return Jaw?.DicomHeadScans?.FirstOrDefault(); }
        }

        /// <summary>
        /// True when the planning jaw has a DICOM head scan.
        /// </summary>
        public static bool AnyDicomObjectsAvailableAndLoaded()
        {
            return Jaw != null && Jaw.DicomHeadScans != null && Jaw.DicomHeadScans.Any(d => d != null);
        }

        /// <summary>
        /// A step that must run on one jaw found teeth of both jaws (lowerOrUpper null): with a
        /// debugger attached this is raised as an exception, otherwise it is logged.
        /// </summary>
        public static void SanityCheckIfProcessorIsRunningForOneJawOtherwiseExceptionWithAttachedDebugger(string processorName, bool? lowerOrUpper)
        {
            if (lowerOrUpper.HasValue)
                return;
            ErrorReporting.AddSessionEvent("Processor " + processorName + " runs on teeth of both jaws but needs a single jaw.");
            if (Debugger.IsAttached)
                throw new Exception("Processor " + processorName + " runs on teeth of both jaws but needs a single jaw.");
        }

        /// <summary>
        /// Sets the jaw selected for planning from the imported planning file (upper, lower or both
        /// jaws) and returns it; None when no planning file was imported.
        /// </summary>
        public static JawType GetJawThatWasUsedForPlanning(Jaw jaw)
        {
            ImplantPlanningInfoFile.ImplantPlanningInfo ipi = GetImplantPlanningInfoList(jaw).FirstOrDefault();
            if (jaw?.ImplantPlanningData == null || ipi == null || string.IsNullOrEmpty(ipi.JawThatWasUsedForPlanning))
                return JawType.None;

            string planned = ipi.JawThatWasUsedForPlanning.ToLowerInvariant();
            if (planned == JawType.both.ToString().ToLowerInvariant() || ipi.OriginatesFromDualJawCase == true)
                jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.DualJaw;
            else if (planned == JawType.upper.ToString().ToLowerInvariant() || planned == JawType.UpperJaw.ToString().ToLowerInvariant())
                jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.UpperJaw;
            else
                jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.LowerJaw;
            return jaw.ImplantPlanningData.SelectedJawForPlanning;
        }

        /// <summary>
        /// The arrangements of the planning views that the user stored per planning step.
        /// </summary>
        public static ImplantPlanningViewUserArrangementCollection ImplantPlanningViewUserArrangements { get; } = new ImplantPlanningViewUserArrangementCollection();

        /// <summary>
        /// The preset the user stored for the step, or null.
        /// </summary>
        public static ImplantPlanningVisualizationPreset GetUserDefinedVisualizationPresetForInspectionMode(string processorName)
        {
            ImplantPlanningViewUserArrangements.ReadFromFile();
            ImplantPlanningViewUserArrangement arrangement = ImplantPlanningViewUserArrangements.Entries.FirstOrDefault(e => e.DentalProcessorUsed == processorName);
            if (arrangement == null)
                return null;
            return new ImplantPlanningVisualizationPreset(arrangement.openedViews, arrangement.usedArrangement, arrangement.viewToFocus, null, arrangement.isMainViewerOpened ?? true);
        }

        /// <summary>
        /// The stored view arrangement of one planning step.
        /// </summary>
        [Serializable]
        public class ImplantPlanningViewUserArrangement
        {
            public string DentalProcessorUsed;
            public bool? isMainViewerOpened;
            public ImplantPlanningViewTypeCollection openedViews = new ImplantPlanningViewTypeCollection();
            public ImplantPlanningViewArrangement usedArrangement;
            public ImplantPlanningViewType viewToFocus;
        }

        /// <summary>
        /// The stored arrangements, kept in the XML file that
        /// ApplicationSettingsProviderImplantPlanning.ImplantPlanningViewUserArrangementFileName names.
        /// </summary>
        public class ImplantPlanningViewUserArrangementCollection
        {
            public List<ImplantPlanningViewUserArrangement> Entries { get; private set; } = new List<ImplantPlanningViewUserArrangement>();

            private static string FileName
            {
                get { return ApplicationSettingsProviderImplantPlanning.Instance.ImplantPlanningViewUserArrangementFileName; }
            }

            /// <summary>
            /// Reads the stored arrangements; without a file the list is empty.
            /// </summary>
            public void ReadFromFile()
            {
                Entries = new List<ImplantPlanningViewUserArrangement>();
                if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
                    return;
                try
                {
                    using (var reader = new StreamReader(FileName))
                    {
                        Entries = (List<ImplantPlanningViewUserArrangement>)new XmlSerializer(typeof(List<ImplantPlanningViewUserArrangement>)).Deserialize(reader);
                    }
                }
                catch (Exception e)
                {
                    ErrorReporting.HandleException(new Exception("ImplantPlanningViewUserArrangements could not be read (File=" + FileName + ")", e));
                }
            }

            /// <summary>
            /// Stores the preset as the arrangement of the step (replacing an earlier one) and
            /// writes the file.
            /// </summary>
            public void AddArrangementForProcessor(string processorName, ImplantPlanningVisualizationPreset preset)
            {
                if (string.IsNullOrEmpty(processorName) || preset == null)
                    return;
                Entries.RemoveAll(e => e.DentalProcessorUsed == processorName);
                Entries.Add(new ImplantPlanningViewUserArrangement
                {
                    DentalProcessorUsed = processorName,
                    isMainViewerOpened = preset.IsMainViewerOpened,
                    openedViews = preset.OpenedViews,
                    usedArrangement = preset.Arrangement,
                    viewToFocus = preset.ViewToSetFocusOn
                });
                if (string.IsNullOrEmpty(FileName))
                    return;
                try
                {
                    using (var writer = new StreamWriter(FileName))
                    {
                        new XmlSerializer(typeof(List<ImplantPlanningViewUserArrangement>)).Serialize(writer, Entries);
                    }
                }
                catch (Exception e)
                {
                    ErrorReporting.HandleException(new Exception("ImplantPlanningViewUserArrangements could not be written (File=" + FileName + ")", e));
                }
            }
        }

        /// <summary>
        /// The project directory of the planning does not exist.
        /// </summary>
        public class ProjectDirectoryNotFoundException : Exception
        {
            public ProjectDirectoryNotFoundException(string message) : base(message) { }
        }

        /// <summary>
        /// An output file of the planning could not be deleted.
        /// </summary>
        public class FailedDeletionOfOutputFileException : Exception
        {
            public FailedDeletionOfOutputFileException(string message) : base(message) { }
        }

        /// <summary>
        /// An offscreen-rendered image of a report could not be made.
        /// </summary>
        public class FailedOffscreenRenderedImageException : Exception
        {
            public FailedOffscreenRenderedImageException(string message) : base(message) { }
        }
    }
}
