/*
 * Runs a batch over scene files. It loads each scene, asks every available processor whether it
 * applies to the loaded teeth, and appends one pipe-separated line per scene to four result files
 * in OutputPath. The four files hold the applicable processor types, the jaw part types, the
 * reconstruction types and the wizard's next processor. The host must set the LoadScene,
 * AllPossibleProcessors, Teeth and WizardManager delegates before
 * ExtractSceneApplicableProcessorsInformationToFile is called. The constructor puts the
 * application settings into unit-test mode and hooks hard error exits to a shutdown log. During a
 * run, message boxes are redirected into the run log so no dialog stops the loop. The scene list
 * is cached in a file, can resume after a named scene, and the run can close the application once
 * memory use passes a configured limit.
 */
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DentalGUIHelper;
using System.IO;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using DentalConfig;
using GalaSoft.MvvmLight.Messaging;

namespace DentalHelperLib
{
    public class SceneInformationProvider
    {
        /// <summary>
        /// These delegates are called once per scene, or once per processor for Teeth. The string
        /// returned by LoadScene is discarded.
        /// </summary>
        public Func<string, string> LoadScene;
        public Func<List<IProcessor>> AllPossibleProcessors;
        public Func<List<Tooth>> Teeth;
        public Func<WizardManager> WizardManager;

        /// <summary>
        /// The result file names are joined to OutputPath and opened for append, so repeated runs
        /// add lines rather than replace them.
        /// </summary>
        public string SceneApplicableProcessors = "SceneApplicableProcessors.txt";
        public string ScenePartTypes = "ScenePartTypes.txt";
        public string SceneReconstructionTypes = "SceneReconstructionTypes.txt";
        public string SceneNextInWizard = "SceneNextInWizard.txt";
        public string ScenesCacheFile = "ScenesToProcessCache.txt";
        public string LogFile = DentalData.Config.ApplicationSettings.SceneInformationProviderLogFileName;
        public string ShotDownLogFile = "SceneInformationProviderShotDownLogFile.txt";
        public string OutputPath = DentalData.Config.ApplicationSettings.SceneInformationProviderOutputPath;
        /// <summary>
        /// This names the scene to resume after. Only scenes listed after it in the scene list are
        /// processed.
        /// </summary>
        public string SeekAfterThisScene = DentalData.Config.ApplicationSettings.SceneInformationProviderSeekAfterThisScene;
        /// <summary>
        /// Each read either rereads the cache file or rebuilds the list. If no cache file exists,
        /// the test path is scanned recursively and the list is written to the cache. Deleting the
        /// cache file forces a rescan on the next read.
        /// </summary>
        public List<string> ScenesToProcess
        {
            get
            {
                List<string> result = new List<string>();

                // OutputPath is joined by hand here, adding a backslash only when it is missing.
                // The other file paths use Path.Combine.
                string cacheFilename = OutputPath.EndsWith("\\") ? OutputPath + ScenesCacheFile : OutputPath + @"\" + ScenesCacheFile;

                if (File.Exists(cacheFilename))
                {
                    result = File.ReadAllLines(cacheFilename).ToList();
                }
                else
                {
                    result = System.IO.Directory.EnumerateFiles(DentalData.Config.ApplicationSettings.SceneInformationProviderPathToTest, "*.*", SearchOption.AllDirectories)
                                .Where(s => Extensions.Contains(System.IO.Path.GetExtension(s))).Except(BadScenes).ToList();

                    using (StreamWriter sw = new StreamWriter(cacheFilename))
                        foreach (string path in result)
                        {
                            sw.WriteLine(path);
                        }
                }

                // Example: for [a, b, c] with SeekAfterThisScene = b, start is 1 and two entries
                // are removed, leaving [c]. If the scene is not found, or is the last entry, the
                // full list is kept.
                if (!String.IsNullOrEmpty(SeekAfterThisScene) && result != null && result.Count > 0)
                {
                    var start = result.IndexOf(SeekAfterThisScene);
                    if (start != -1 && start + 1 < result.Count)
                        result.RemoveRange(0, start + 1);
                }

                return result;
            }
        }

        public void ExtractSceneApplicableProcessorsInformationToFile()
        {
            try
            {
                // All five writers are nested in using blocks, so each is disposed on normal end,
                // on an early return or on an exception. AutoFlush keeps every written line on
                // disk even if the application is closed abruptly mid-run.
                using (StreamWriter sw = new StreamWriter(Path.Combine(OutputPath, SceneApplicableProcessors), true))
                {
                    using (StreamWriter sw2 = new StreamWriter(Path.Combine(OutputPath, ScenePartTypes), true))
                    {
                        using (StreamWriter sw3 = new StreamWriter(Path.Combine(OutputPath, SceneReconstructionTypes), true))
                        {
                            using (StreamWriter sw4 = new StreamWriter(Path.Combine(OutputPath, SceneNextInWizard), true))
                            {
                                using (StreamWriter logFile = new StreamWriter(Path.Combine(OutputPath, LogFile), true))
                                {
                                    sw.AutoFlush = true;
                                    sw2.AutoFlush = true;
                                    sw3.AutoFlush = true;
                                    sw4.AutoFlush = true;
                                    logFile.AutoFlush = true;

                                    // Each redirection writes the message text to the run log and
                                    // returns the default answer, so the batch continues
                                    // unattended. Text containing "Exception" also triggers a
                                    // garbage collection. All handlers capture logFile, which is
                                    // why the finally block clears them.
                                    MultiMessageBox.CustomShowHandlerForUnitTests = (title, description, owner, selection) =>
                                    {
                                        logFile.WriteLine("Redirected ExoMessage: " + description);
                                        if (description.Contains("Exception"))
                                            GC.Collect();

                                        return 0; // Use Default
                                    };
                                    MultiMessageBox.CustomShowHandlerWithItemDataForUnitTests = (title, description, owner, selections, StartupLocationOrNullForDefault) =>
                                    {
                                        logFile.WriteLine("Redirected ExoMessage: " + description);
                                        if (description.Contains("Exception"))
                                            GC.Collect();

                                        return 0; // Use Default
                                    };

                                    ExoMessageBox.CustomShowHandlerForUnitTests = (owner, messageBoxText, caption, button, icon, defaultResult, options) =>
                                    {
                                        logFile.WriteLine("Redirected ExoMessage: " + messageBoxText);
                                        if (messageBoxText.Contains("Exception"))
                                            GC.Collect();

                                        return System.Windows.MessageBoxResult.None; // Use Default;
                                    };
                                    MultiMessageBoxWithOptions.CustomShowHandlerForUnitTests = (description, owner, optionsSettings, selections, booleanSelection) =>
                                    {
                                        logFile.WriteLine("Redirected ExoMessage: " + description);
                                        if (description.Contains("Exception"))
                                            GC.Collect();

                                        return 0; // Use Default;
                                    };
                                    MultiMessageBoxWithOptionsMoveable.CustomShowHandlerForUnitTests = (description, owner, optionsSettings, selections, StartupLocationOrNullForDefault) =>
                                    {
                                        logFile.WriteLine("Redirected ExoMessage: " + description);
                                        if (description.Contains("Exception"))
                                            GC.Collect();

                                        return 0; // Use Default;
                                    };
                                    MultiMessageBoxMoveable.CustomShowHandlerForUnitTests = (title, description, owner, selections, icon) =>
                                    {
                                        logFile.WriteLine("Redirected ExoMessage: " + description);
                                        if (description.Contains("Exception"))
                                            GC.Collect();

                                        return 0; // Use Default;
                                    };

                                    // The property is read once here because each read touches the
                                    // cache file or rescans the folder.
                                    var scenesToLoad = ScenesToProcess;
                                    logFile.WriteLine("Time start: " + DateTime.Now.ToString());
                                    logFile.WriteLine("Number of scenes to test: " + scenesToLoad.Count.ToString());
                                    int index = 0;
                                    foreach (var s in scenesToLoad)
                                    {
                                        index++;
                                        logFile.WriteLine("Scene number = " + index.ToString() + ";  Path = " + s);
                                        LoadScene((string)s);
                                        System.GC.Collect();
                                        // Each result line starts with the scene path, and values
                                        // are appended with "|", for example
                                        // "C:\s\a.dentalCAD|TypeA|TypeB".
                                        string line = s;
                                        string line2 = s;
                                        string line3 = s;
                                        string line4 = s;
                                        bool logged = false;
                                        List<Type> types = new List<Type>();
                                        List<string> partTypes = new List<string>();
                                        List<ReconstructionType> reconstTypes = new List<ReconstructionType>();

                                        foreach (var p in AllPossibleProcessors())
                                        {
                                            // Each processor gets its own copy of the current
                                            // teeth list before ApplicableTeeth is read.
                                            // ApplicableTeethFlushCache afterwards keeps its
                                            // result from carrying over to the next scene.
                                            p.Teeth = new List<Tooth>(Teeth());

                                            bool applicable = p.ApplicableTeeth.Count > 0;
                                            // Part types come only from the jaw of the first
                                            // applicable tooth. A lower part gets "_lj" and an
                                            // upper part gets "_uj". A part with IsUpper false and
                                            // IsLower not true gets no suffix, and one with both
                                            // values unset gets "_2j".
                                            if (applicable)
                                                partTypes.AddRange(p.ApplicableTeeth[0].Jaw.AllParts.Select(tp =>
                    (tp.IsLower.GetValueOrDefault()) ? tp.PartType.ToString() + "_lj"
                    : (tp.IsUpper.GetValueOrDefault()) ? tp.PartType.ToString() + "_uj"
                    : tp.IsUpper.HasValue ? tp.PartType.ToString()
                    : tp.PartType.ToString() + "_2j" // 2j is the case for 2 jaws, now that the 2jaw meshes are merged to one model. This can also happen for the opposing jaw
                    ).ToList());
                                            if (applicable)
                                                reconstTypes.AddRange(p.ApplicableTeeth.Select(t => t.ReconstructionType).ToList());

                                            p.ApplicableTeethFlushCache();

                                            if (applicable)
                                            {
                                                types.Add(p.GetType());
                                                logged = true;
                                            }
                                        }

                                        // A scene where no processor applies writes nothing to any
                                        // of the four files, and the wizard is not asked for its
                                        // next processor.
                                        if (logged)
                                        {
                                            // Distinct keeps the first-seen order, so the columns
                                            // follow the order of AllPossibleProcessors.
                                            types = types.Distinct().ToList();
                                            foreach (var t in types)
                                            {
                                                line = line + "|" + t.ToString();
                                            }
                                            sw.WriteLine(line);

                                            partTypes = partTypes.Distinct().ToList();
                                            foreach (var t in partTypes)
                                            {
                                                line2 = line2 + "|" + t.ToString();
                                            }
                                            sw2.WriteLine(line2);

                                            reconstTypes = reconstTypes.Distinct().ToList();
                                            foreach (var t in reconstTypes)
                                            {
                                                line3 = line3 + "|" + t.ToString();
                                            }
                                            sw3.WriteLine(line3);

                                            var next = WizardManager().CalculateNextProcessorType(false, false, false, true);
                                            // A null next processor still writes the line, ending
                                            // in a bare "|".
                                            line4 = line4 + "|" + (next == null ? "" : next.ToString());
                                            sw4.WriteLine(line4);
                                        }

                                        // The memory check runs after each scene. On closing, the
                                        // return still disposes the writers and runs the finally
                                        // block, but no "Time end" line is written.
                                        if (DentalData.Config.ApplicationSettings.SceneInformationProviderRestartAfterMemoryLimitAchieved &&
                                            SelfTestHelper.GetPhysicalMemoryInMBUsedByCurrentProcess() > DentalData.Config.ApplicationSettings.SceneInformationProviderMemoryLimitInMB)
                                        {
                                            logFile.WriteLine("Memory limit of " + DentalData.Config.ApplicationSettings.SceneInformationProviderMemoryLimitInMB.ToString() + " reached, the cad will be shut down");
                                            (System.Windows.Application.Current.MainWindow as IDentalCADWindow).CloseSoftware(false);
                                            return;
                                        }
                                    }
                                    logFile.WriteLine("Time end: " + DateTime.Now.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // By the time this runs, the using blocks have already disposed the run log, so it
                // is reopened in append mode. The application is closed here only when the restart
                // setting is on.
                using (StreamWriter logFile = new StreamWriter(Path.Combine(OutputPath, LogFile), true))
                {
                    logFile.AutoFlush = true;
                    logFile.WriteLine("An exception happened: " + exc);
                    logFile.WriteLine("Time of exception: " + DateTime.Now.ToString());
                    GC.Collect();
                    if (DentalData.Config.ApplicationSettings.SceneInformationProviderRestartAfterMemoryLimitAchieved)
                    {
                        logFile.WriteLine("Shoot down CAD on exception");
                        (System.Windows.Application.Current.MainWindow as IDentalCADWindow).CloseSoftware(false);
                    }
                }
            }
            finally
            {
                // Clearing the handlers stops the redirection from outliving this run or holding
                // on to the disposed log writer.
                MultiMessageBox.CustomShowHandlerForUnitTests = null;
                MultiMessageBox.CustomShowHandlerWithItemDataForUnitTests = null;
                ExoMessageBox.CustomShowHandlerForUnitTests = null;
                MultiMessageBoxWithOptions.CustomShowHandlerForUnitTests = null;
                MultiMessageBoxWithOptionsMoveable.CustomShowHandlerForUnitTests = null;
                MultiMessageBoxMoveable.CustomShowHandlerForUnitTests = null;
            }
        }

        public string[] Extensions = new string[] { ".dentalCAD" };

        List<string> BadScenes = new List<string>();

        /// <summary>
        /// Constructing the provider switches the global application settings into unit-test mode
        /// for the whole process, not just for this instance.
        /// </summary>
        public SceneInformationProvider()
        {
            ((ApplicationSettingsProviderBase)DentalData.Config.ApplicationSettings).UnitTestMode = true;

            // Only when error reporting is not already set to handle exceptions silently is a hard
            // exit configured, with a command that records the shutdown.
            if (!ConfigBase.ApplicationSettings.ErrorReportingOnlyHandleExceptionsButDontShowWindow)
            {
                ConfigBase.ApplicationSettings.ErrorReportingWriteToFileAndExitForUnitTests = "true";
                ErrorReporting.OnErrorReportingHardExitForUnitTestsCommand = new RelayCommand(this.OnErrorReportingHardExitForUnitTests);
            }
        }

        /// <summary>
        /// Appends a timestamped line to ShotDownLogFile in OutputPath when error reporting
        /// hard-closes the application, since the run log is not reached in that case.
        /// </summary>
        void OnErrorReportingHardExitForUnitTests(object o)
        {
            using (StreamWriter logFile = new StreamWriter(Path.Combine(OutputPath, ShotDownLogFile), true))
            {
                logFile.AutoFlush = true;
                logFile.WriteLine("The CAD was hard closed. Time of closing: " + DateTime.Now.ToString());
                GC.Collect();
            }
        }
    }
}
