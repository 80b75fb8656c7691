using DentalConfig;
using static DentalConfig.Utils.FileUtil;
using DentalData;
using static DentalData.ScreenshotItemInformation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace DentalHelperLib.ImplantPlanning
{
    /// <summary>
    /// Base class for writers of output for implant planning.
    /// Provides helper functions for those cases.
    /// </summary>
    public class ImplantPlanningOutputDataManagerBase
    {
        // the jaw
        protected Jaw _jaw;

        // prefix for output filenames
        private string _outputFilePrefix;

        // Gets the time. If not remade by hand, the same for every call.
        private DateTime? _time;
        public DateTime Time
        {
            get
            {
                // Captured on first read and kept, so every read until ResetOutputDataManager
                // returns the same moment.
                if (!_time.HasValue)
                {
                    _time = DateTime.Now;
                }

                return _time.Value;
            }
        }

        /// <summary>
        /// id of the project
        /// </summary>
        protected string ProjectName
        { get { return _jaw == null ? null : _jaw.ProjectName; } }

        /// <summary>
        /// long file system path of the project directory
        /// </summary>
        public string ProjectDirUNC
        { get { return _jaw == null ? null : FileIOLongPath.MakeUNC(_jaw.ProjectDir); } }

        /// <summary>
        /// Gets the suffix to incorporate in filenames to denote on which jaw the planning took place.
        /// </summary>
        public string JawSuffix
        {
            get
            {
                if (_jaw == null || _jaw.ImplantPlanningData == null)
                {
                    return string.Empty;
                }

                // For "normal" implant planning
                if (_jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw == null)  // no selection has been done so far
                {
                    // For "original" dual jaw planning doing pre planning on upper and lower jaw
                    if (_jaw.HasImportedImplantPlanningInformationWithPreciseRegistration == true)
                    {
                        // Both info files imported means upper and lower jaw were pre-planned
                        // together, so no single jaw is named and the suffix stays empty. With
                        // only one file, the suffix names the selected jaw, but only if that file
                        // came from a dual jaw case.
                        ImplantPlanningInfoFile.ImplantPlanningInfo ipiDataStaticJaw = ImplantPlanningHelper.GetImportedIPIFileForStaticJaw();
                        ImplantPlanningInfoFile.ImplantPlanningInfo ipiDataMovingJaw = ImplantPlanningHelper.GetImportedIPIFileForMovingJaw();

                        if (ipiDataStaticJaw != null && ipiDataMovingJaw != null)
                        {
                            return string.Empty; // "planOnUpperJaw" true/false does not influence output
                        }

                        // Branch order matters. The moving jaw branch below is reached only when
                        // there is no static jaw file. A Lower selection with only a moving jaw
                        // file gets no suffix.
                        if (_jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Lower && ipiDataStaticJaw != null)
                        {
                            if (ipiDataStaticJaw.OriginatesFromDualJawCase != true)
                            {
                                return string.Empty;
                            }

                            return "-lowerjaw";
                        }
                        else if(_jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Upper && ipiDataStaticJaw != null)
                        {
                            if (ipiDataStaticJaw.OriginatesFromDualJawCase != true)
                            {
                                return string.Empty;
                            }

                            return "-upperjaw";
                        }
                        else if (_jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Upper && ipiDataMovingJaw != null)
                        {
                            if (ipiDataMovingJaw.OriginatesFromDualJawCase != true)
                            {
                                return string.Empty;
                            }

                            return "-upperjaw";
                        }

                        return string.Empty;
                    }                    

                    return string.Empty;
                }

                // An explicit user choice overrides everything above. Null means nothing was
                // chosen yet.
                return _jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw.Value ? "-upperjaw" : "-lowerjaw";
            }
        }

        public virtual string FileNameMarker
        {
            get { return string.Empty; }
        }

        protected virtual string OutputErrorLogFileMarker
        {
            get { return string.Empty; }
        }

        public bool IsDualJawPlanning
        {
            get
            {
                if (GetJaw() == null || GetJaw().ImplantPlanningData == null)
                    return false;

                // Only Both counts as dual jaw. Upper, Lower or missing data give false.
                return GetJaw().ImplantPlanningData.SelectedJawForPlanning == JawType.Both;
            }
        }

        /// <summary>
        /// Derived classes override these three to pick which screenshots trigger the prompt and
        /// what it says. The base values are Undefined and empty.
        /// </summary>
        protected virtual ScreenshotExportTargets ScreenshotDataExportTarget
        { get { return ScreenshotExportTargets.Undefined; } }

        protected virtual string ScreenshotDataExportConfirmationMessage
        { get { return string.Empty; } }

        protected virtual string ScreenshotDataExportContinueDescription
        { get { return string.Empty; } }

        /// <summary>
        /// Simply giving access to protected _jaw member.
        /// </summary>
        protected Jaw GetJaw()
        {
            return _jaw;
        }

        /// <summary>
        /// Gets the prefix for output filenames, made of the date string and the project name.
        /// The prefix is created once and kept until the output data manager is reset.
        /// </summary>
        public string GetOutputFilePrefix(bool addHyphenAtEnd = false)
        {
            if (_jaw == null)
            {
                return string.Empty;
            }

            // Built once and cached, so every file of one export shares the same prefix until
            // ResetOutputDataManager. A null jaw returns empty without caching.
            if (string.IsNullOrEmpty(_outputFilePrefix))
            {
                // Reads its own DateTime.Now, independent of Time. "yyyyMMdd-HHmmss" gives 15
                // characters, then a hyphen and the project name. A null project name leaves the
                // prefix ending in a hyphen.
                _outputFilePrefix = $"{GetOutputDateString(DateTime.Now)}-{_jaw.ProjectName}";
            }

            var sufFix = _outputFilePrefix;
            if (addHyphenAtEnd)
            {
                sufFix += "-";
            }

            return sufFix;
        }

        /// <summary>
        /// virtual function to be overwritten in derviced classes in order to provide a filename containing the name of the project name and whatever
        /// information is relevant to the derived class output being provided with the filename.
        /// </summary>
        public virtual string GetOutputErrorLogFilename()
        {
            return $"{GetOutputFilePrefix()}{JawSuffix}{OutputErrorLogFileMarker}.log";
        }

        /// <summary>
        /// Constructor for filenames containing the postfix information about the content of the file.
        /// </summary>
        public string CreateFilenameAfterNamingConvention(string contentInfo, string jawSuffix, string fileNameMarker, string fileExtension)
        {
            // Outside a debugger this returns null instead of throwing, so callers must handle a
            // null file name. jawSuffix and fileNameMarker are not checked.
            if (contentInfo == null || fileExtension == null || _jaw == null)
            {
                if (Debugger.IsAttached)
                    throw new Exception("Passed filename parts and/or jaw were null.");
                else
                    return null;
            }

            string prefix = GetOutputFilePrefix(true); // we request to add the hyphen at the end already... otherwise following ToString below needs every of the parts to end with a hyphen and if one fails, output filename wouldn't have the intended readibility anymore
            // Null jawSuffix or fileNameMarker render as empty. For example, "Report",
            // "-upperjaw", "" and ".pdf" give "<prefix>-Report-upperjaw.pdf", with no separators
            // added after contentInfo.
            return $"{prefix}{contentInfo}{jawSuffix}{fileNameMarker}{fileExtension}";
        }

        /// <summary>
        /// Will be called on export redo and is for use by derived classes
        /// </summary>
        public virtual void ResetOutputDataManager()
        {
            // reset time stamp
            _time = null;
            // Clearing both makes the next export take a fresh timestamp for Time and for the file
            // prefix.
            _outputFilePrefix = null;
        }

        /// <summary>
        /// Simplifying the creation of date strings for filenames.
        /// Using the format yyyyMMdd-HHmmss
        /// <param name="dateTime">The time to get.
        /// Using parameter because Now changes each call and we want to have single constant Datetime object of exports for future reference.</param>
        /// </summary>
        public string GetOutputDateString(DateTime dateTime)
        {
            // InvariantCulture keeps the digits and separators the same for every user locale.
            return dateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Helper function to be able to use results page simulation working with "shrinked" string + "idx" info.
        /// </summary>
        protected int IndexOfNth(string str, char c, int n)
        {
            // n counts from 1, so IndexOfNth("a-b-c", '-', 2) returns 3. For n of zero or less,
            // remaining never reaches zero and -1 is returned, as with fewer than n matches.
            int remaining = n;

            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == c)
                {
                    remaining--;
                    if (remaining == 0)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Checks whether to check for and output screenshot data.
        /// If data to export was found, asks user and returns whether to continue or now.
        /// </summary>
        public bool CheckAndConfirmForUpdatedScreenshotDataAddedToReports()
        {
            // Without a jaw or screenshot data there is nothing to confirm, so export proceeds.
            if (GetJaw() == null || GetJaw().ScreenshotsData == null)
                return true;

            bool continueExport = true;

            if (GetJaw().ScreenshotsData.HasScreenshotsForGivenExportTarget(ScreenshotDataExportTarget))
            {
                List<MultiMessageBoxItemData> msgBoxData = new List<MultiMessageBoxItemData>();
                msgBoxData.Add(new MultiMessageBoxItemData(
                    ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.Continue"],
                    ScreenshotDataExportContinueDescription,
                    (System.Windows.Media.ImageSource)ConfigBase.Icon["Continue.Icon"]));
                msgBoxData.Add(new MultiMessageBoxItemData(
                    ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.OpenScreenshotEditor"],
                    ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.OpenScreenshotEditor.Description"],
                    (System.Windows.Media.ImageSource)ConfigBase.Icon["ScreenshotImageEditor.MenuEntry"]));
                msgBoxData.Add(new MultiMessageBoxItemData(
                    ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.Cancel"],
                    ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.Cancel.Description"],
                    (System.Windows.Media.ImageSource)ConfigBase.Icon["Cancel.Icon"]));

                int selection = MultiMessageBox.Show(
                    ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.Title"],
                    ScreenshotDataExportConfirmationMessage,
                    msgBoxData,
                    MessageBoxImage.Warning);

                // Index 0 (Continue) and any negative result let the export go on. Open editor (1)
                // and Cancel (2) both stop it.
                if (selection > 0)
                {
                    if (selection == 1)
                    {
                        // Queued at ContextIdle, so the editor opens after the message box has
                        // closed and this method has already returned false.
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            IDentalCADWindow mainWin = Application.Current.MainWindow as IDentalCADWindow;
                            // The editor type is resolved at run time from its assembly-qualified
                            // name. If it cannot be resolved, nothing opens, and only a debug
                            // session throws.
                            Type sie = Type.GetType("DentalProcessorControls.Utility.ScreenshotImageEditor.ScreenshotImageEditor, DentalProcessorControls");
                            if (sie != null)
                            {
                                // An already open editor window gets focus instead of a second
                                // instance being opened.
                                DentalToolWindow wnd = (DentalToolWindow)mainWin.IsToolWindowOpen(sie, true);
                                if (wnd is null)
                                {
                                    mainWin.ShowScreenshotImageEditor(null, null);
                                }
                                else
                                {
                                    wnd.Focus();
                                }
                            }
                            else
                            {
                                if (Debugger.IsAttached)
                                {
                                    throw new Exception("Dear developer: type of ScreenshotImageEditor could not be determined!");
                                }
                            }
                        }, DispatcherPriority.ContextIdle);
                    }

                    continueExport = false;
                }
            }

            return continueExport;
        }

        /// <summary>
        /// List can be set.
        /// If it member variable is empty, all teeth with implant data will be included.
        /// </summary>
        public List<Tooth> GenerateOutputForTheseTeeth = new List<Tooth>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jaw">The jaw containing the ImplantPlan that will be writen to XML</param>
        public ImplantPlanningOutputDataManagerBase(Jaw jaw)
        {
            // Null is rejected only under a debugger. Otherwise the manager runs without a jaw,
            // and its helpers return empty strings, null, false or true.
            if (jaw == null)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Do not pass null for jaw.");
                }
            }
            _jaw = jaw;
        }
    }
}
