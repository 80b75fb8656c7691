using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DentalConfig;
using static DentalConfig.Utils.FileUtil;
using DentalData;

namespace DentalHelperLib.ImplantPlanning;

//#############################################################################
public class ImplantPlanningOutputDataManagerBase
{
  #region  Properties  #################################
  /// <summary>
  /// Null only when the constructor received null outside a debugger; every member checks it before
  /// use.
  /// </summary>
  protected Jaw? _jaw;
  /// <summary>Task start time</summary>
  public DateTime Time
  {
    // Lazily fixed on first read and kept until ResetOutputDataManager clears it, so repeated
    // reads give the same time.
    get
    {
      if (!this._time.HasValue)
        this._time = DateTime.Now;
      return (DateTime) this._time;
    }
  }
  protected string? ProjectName
  {
    get
    {
      if (this._jaw == null)
        return null;
      return this._jaw.ProjectName;
    }
  }
  public string? ProjectDirUNC
  {
    get
    {
      if (this._jaw == null)
        return (string) null;
      return FileIOLongPath.MakeUNC(this._jaw.ProjectDir);
    }
  }
  /// <summary>Returns a string representing the jaw currently processed by the ImplantPlanning for a dual jaw case. </summary>
  public string JawSuffix
  {
    get
    {
      if (this._jaw == null || this._jaw.ImplantPlanningData == null)
        return string.Empty;

      // Without an explicit user choice, the suffix comes from imported planning info files, and
      // only when they were imported with precise registration.
      if (!this._jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw.HasValue)
      {
        if (!this._jaw.HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault(false))
          return string.Empty;

        ImplantPlanningInfoFile.ImplantPlanningInfo? staticJawInfo = ImplantPlanningHelper.GetImportedIPIFileForStaticJaw();
        ImplantPlanningInfoFile.ImplantPlanningInfo? movingJawInfo = ImplantPlanningHelper.GetImportedIPIFileForMovingJaw();
        // When both static and moving jaw info were imported, no single jaw can be named, so no
        // suffix is added.
        if (staticJawInfo != null && movingJawInfo != null)
          return string.Empty;

        // The suffix names the opposite jaw to the selected one, taken from the static jaw info,
        // and only if that info originates from a dual jaw case.
        if (this._jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.UPPERJAW && staticJawInfo != null)
          return staticJawInfo.OriginatesFromDualJawCase.GetValueOrDefault(false) ? "-lowerjaw" : string.Empty;

        if (this._jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.LOWERJAW && staticJawInfo != null)
          return staticJawInfo.OriginatesFromDualJawCase.GetValueOrDefault(false) ? "-upperjaw" : string.Empty;

        // The moving jaw info is consulted only for the lower jaw; an upper jaw selection with
        // only moving info gets no suffix.
        if (this._jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.LOWERJAW && movingJawInfo != null)
          return movingJawInfo.OriginatesFromDualJawCase.GetValueOrDefault(false) ? "-upperjaw" : string.Empty;

        return string.Empty;
      }

      // An explicit user choice overrides all imported file information.
      return this._jaw.ImplantPlanningData.UserDecidedToPlanOnUpperJaw.Value ? "-upperjaw" : "-lowerjaw";
    }
  }
  /// <summary>Marker of the type of this output data manager.</summary>
  public virtual string FileNameMarker => string.Empty;
  /// <summary>Cf. ImplantPlanningHelper.OutputErrorLogFileMarker</summary>
  protected virtual string OutputErrorLogFileMarker => string.Empty;
  public bool IsDualJawPlanning
  {
    get
    {
      // Also false when the jaw or its planning data is missing, so callers need no null check.
      if (this.GetJaw() == null || this.GetJaw().ImplantPlanningData == null)
        return false;
      return this.GetJaw().ImplantPlanningData.SelectedJawForPlanning == JawType.DUALJAWPLANNING;
    }
  }
  /// <summary>For this export target all screenshot items will be checked to be updated if necessary.</summary>
  protected virtual DentalData.ScreenshotItemInformation.ScreenshotExportTargets ScreenshotDataExportTarget
  {
    get => ScreenshotItemInformation.ScreenshotExportTargets.None;
  }
  /// <summary>Message that is shown within a MultiMessageBox, if user is asked whether screenshots should be updated first. </summary>
  protected virtual string ScreenshotDataExportConfirmationMessage => string.Empty;
  /// <summary>The description for the "Continue" button within the MultiMessageBox in order to clarify that contents will not be updated anymore. </summary>
  protected virtual string ScreenshotDataExportContinueDescription => string.Empty;
  /// <summary>Helper to make jaw pointer access non-nullable for derived classes.</summary>
  protected Jaw GetJaw() => this._jaw;
  #endregion

  #region  Methods  ####################################

  private DateTime? _time;

  public ImplantPlanningOutputDataManagerBase(Jaw? jaw)
  {
    // Null is rejected only while debugging; in production the manager runs with no jaw and its
    // name builders return empty or null.
    if (jaw == null && Debugger.IsAttached)
      throw new Exception("Do not pass null for jaw.");
    this._jaw = jaw;
  }

  /// <summary>Returns the date + IP project name.</summary>
  public string GetOutputFilePrefix(bool addHyphenAtEnd = false)
  {
    if (this._jaw == null)
      return string.Empty;

    // Use current timestamp to output the date, this is what the user expects!
    // TaskTime is set when we start the task so the date is wrong if he takes a while to start the IP.
    string newFilePrefix = $"{GetOutputDateString(DateTime.Now)}-{this._jaw.ProjectName}";

    if (addHyphenAtEnd)
      newFilePrefix += "-";

    return newFilePrefix;
  }

  /// <summary>
  /// Marker of error log.
  /// </summary>
  public virtual string GetOutputErrorLogFilename()
  {
    // Example: prefix "20240503-143005-Case1", suffix "-upperjaw" and marker "-err" give
    // "20240503-143005-Case1-upperjaw-err.log".
    return
        $"{GetOutputFilePrefix()}{this.JawSuffix}{this.OutputErrorLogFileMarker}.log"
        ;
  }

  public string? CreateFilenameAfterNamingConvention(string contentInfo, string jawSuffix, string fileNameMarker, string fileExtension)
  {
    // jawSuffix and fileNameMarker are not checked; a null for either interpolates as nothing.
    if (contentInfo == null || fileExtension == null || this._jaw == null)
    {
      if (Debugger.IsAttached)
        throw new Exception("Passed filename parts and/or jaw were null.");
      return null;
    }
    // The prefix carries a trailing hyphen, so contentInfo follows it directly, e.g.
    // "20240503-143005-Case1-report-upperjaw.pdf".
    string newFileName = $"{GetOutputFilePrefix(addHyphenAtEnd: true)}{contentInfo}{jawSuffix}{fileNameMarker}{fileExtension}";
    return newFileName;
  }

  /// <summary>Reset persistent variables.</summary>
  /// <remarks>
  /// Needed before processing implant planning data as there shall not be any resetting of data after generating output files (cf. ImplantPlanningStep2ViewModel.SmartCheckToEnableOrDisableFinishButton).
  /// You muste ensure that you call this after you have ExportedTrueSuccesFilePath calculated without errors.
  /// </remarks>
  public virtual void ResetOutputDataManager()
  {
    this._time = null;
  }

  public string GetOutputDateString(DateTime dateTime)
  {
    // Invariant culture keeps the digits and separators the same whatever the user's locale, so
    // names sort by time.
    return dateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Returns the index of the n-th occurrence of c, counting from 1, or -1 if there are fewer than
  /// n; n of 0 or less always gives -1.
  /// </summary>
  protected int IndexOfNth(string str, char c, int n)
  {
    int nth = n;
    for (int i = 0; i < str.Length; i++)
    {
      if (str[i] == c)
      {
        nth--;
        if (nth == 0)
          return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// Returns true when export may go on; false when the user chose the editor or cancel, or closed
  /// the box with a positive choice.
  /// </summary>
  public bool CheckAndConfirmForUpdatedScreenshotDataAddedToReports()
  {
    if (this.GetJaw() == null || this.GetJaw().ScreenshotsData == null)
      return true;

    var doContinueWithoutUpdatedContents = true;

    if (this.GetJaw().ScreenshotsData!.HasScreenshotsForGivenExportTarget(this.ScreenshotDataExportTarget))
    {
      List<MultiMessageBoxItemData> options = new()
      {
          new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.Continue"],
                                      this.ScreenshotDataExportContinueDescription,
                                      (ImageSource) ConfigBase.Icon["Continue.Icon"]),
          new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.OpenScreenshotEditor"],
                                      ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.OpenScreenshotEditor.Description"],
                                      (ImageSource) ConfigBase.Icon["ScreenshotImageEditor.MenuEntry"]),
          new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.Cancel"],
                                      ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.Cancel.Description"],
                                      (ImageSource) ConfigBase.Icon["Cancel.Icon"])
      };

      int choice = MultiMessageBox.Show(
          title: ConfigBase.Translation["ImplantPlanning.OutputGeneration.CheckForUpdatedScreenshotData.Title"],
          message: this.ScreenshotDataExportConfirmationMessage,
          options: options,
          icon: MessageBoxImage.Warning
      );

      // Choice indices follow the order of options: 0 continue, 1 editor, 2 cancel; a value of 0
      // or below keeps the default of continuing.
      if (choice > 0)
      {
        if (choice == 1)
        {
          // Show Screenshot Editor
          Application.Current.Dispatcher
                     .InvokeAsync(() =>
                     {
                       IDentalCADWindow? window = Application.Current.MainWindow as IDentalCADWindow;
                       // Looked up by name at runtime, so this library needs no reference to the
                       // assembly holding the editor.
                       var type = Type.GetType("DentalProcessorControls.Utility.ScreenshotImageEditor.ScreenshotImageEditor, DentalProcessorControls");
                       if (type != null)
                       {
                         // Reuses an already open editor and brings it to the front instead of
                         // opening a second one.
                         var editor = (DentalToolWindow?) window!.IsToolWindowOpen(type, iBringToFront: true, iPriority: Int32.MaxValue);
                         if (editor == null)
                           window.ShowScreenshotImageEditor();
                         else
                           editor.Focus();
                       }
                       else
                       {
                         if (Debugger.IsAttached)
                           throw new Exception("Dear developer: type of ScreenshotImageEditor could not be determined!");
                       }
                     },
                                  DispatcherPriority.ContextIdle);
        }
        // Both the editor and cancel stop the export; the user must start it again once the
        // screenshots are updated.
        doContinueWithoutUpdatedContents = false;
      }
    }

    return doContinueWithoutUpdatedContents;
  }
  #endregion

  #region  Fields  ####################################

  /// <summary>If set only the triangulations in this list will be exported, otherwise all teeth will be exported.</summary>
  public List<Tooth> GenerateOutputForTheseTeeth = new();
  #endregion
}
