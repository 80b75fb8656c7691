/*
 * Exports a scene and its jaw to a WebGL view package or HTML file, optionally password protected,
 * and builds DICOM cross-section images around implants. WriteToFile prepares a PNG background and
 * calls SaveScene. SaveScene derives a key and salt, configures a WebGLExporter with colours,
 * images, views, annotations and screenshots, and runs the export either synchronously or through
 * an async helper. It then maps cancellation, exceptions and exporter error codes to an OpResult.
 * View matrices are built by switching the given Scene's view and restoring it afterwards, so
 * these helpers change and reset scene state in sequence. The DICOM path renders slices in a
 * separate scene and returns them as image parts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using static DentalData.Config;
using static DentalData.ScreenshotItemInformation;
using DentalGUIHelper;
using Image = System.Drawing.Image;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace DentalHelperLib
{
  public class WebGLWriter
  {
    /// <summary>
    /// Public entry point that always ends in SaveScene: it passes the in-memory PNG background
    /// when a bitmap was found and saved, otherwise null. All other arguments are forwarded
    /// unchanged.
    /// </summary>
    public static async Task<OpResult<WebGLWriteResult>> WriteToFile(string fileName, Scene scene, Jaw jaw, Dictionary<ViewerObject, List<Tuple<string, Color>>> treePathes, Dictionary<ViewerObject, Tuple<string, double>> annotations, List<List<Image2DPart>> dicomImages, bool visibleOnly, bool writeAsHTML, string Password, AsyncAwaitHelper awHelper = null, bool allowShowPasswordNotification = true)
    {
      // The using declaration keeps the stream alive until the awaited SaveScene has finished, so
      // the exporter can still read it during the export; it is disposed when this method returns.
      using var stream = new MemoryStream();
      if (SaveBackgroundIconAsStream(stream))
        return await SaveScene(fileName, stream, scene, jaw, treePathes, annotations, dicomImages, visibleOnly, writeAsHTML, Password, awHelper, allowShowPasswordNotification);

      return await SaveScene(fileName, null, scene, jaw, treePathes, annotations, dicomImages, visibleOnly, writeAsHTML, Password, awHelper, allowShowPasswordNotification);
    }

    #region helper

    /// <summary>
    /// Tries the web-view background, then the PDF one, then the generic one, and writes the first
    /// that exists as PNG into the caller's stream. Returns true only when a bitmap was found and
    /// saved; encoding exceptions are passed to the error reporter and yield false.
    /// </summary>
    private static bool SaveBackgroundIconAsStream(MemoryStream stream)
    {
      bool result = false;

      var backgroundImage = ConfigBase.Icon.GetBitmap("BackgroundImageWebView");
      if (backgroundImage == null)
        backgroundImage = ConfigBase.Icon.GetBitmap("BackgroundImagePDF");
      if (backgroundImage == null)
        backgroundImage = ConfigBase.Icon.GetBitmap("BackgroundImage");
      if (backgroundImage != null)
      {
        try
        {
          if (stream == null)
            stream = new MemoryStream();
          backgroundImage.Save(stream, ImageFormat.Png);
          result = true;
        }
        catch (ArgumentNullException exc)
        {
          ErrorReporting.HandleException(exc, false);
        }
        catch (ExternalException exc)
        {
          ErrorReporting.HandleException(exc, false);
        }
      }

      return result;
    }

    /// <summary>
    /// Collects every colour definition under the Webview prefix into a map keyed by its Type,
    /// holding colour string and opacity. Dictionary.Add throws if two definitions share a Type.
    /// </summary>
    private static Dictionary<string, Tuple<string, float>> CreateCustomColors()
    {
      var customColorsDict = new Dictionary<string, Tuple<string, float>>();
      List<ColorDefinition> allColorDefinitionsWithPrefix = ConfigBase.ColorParams.GetAllColorDefinitionsWithPrefix("Webview");
      foreach (var colorDefinition in allColorDefinitionsWithPrefix)
      {
        customColorsDict.Add(colorDefinition.Type, new Tuple<string, float>(colorDefinition.Color, colorDefinition.Opacity));
      }
      return customColorsDict;
    }

    /// <summary>
    /// Encodes a named icon as a Base64 PNG string. On success the ref value is overwritten and
    /// true is returned. When the icon is missing or encoding throws one of the caught exceptions,
    /// the ref value is left as it was and false is returned.
    /// </summary>
    private static bool GetIconAsBase64String(string index, ref string base64String)
    {
      var bitmap = ConfigBase.Icon.GetBitmap(index);

      if (bitmap == null)
      {
        return false;
      }

      try
      {
        using (var stream = new MemoryStream())
        {
          bitmap.Save(stream, ImageFormat.Png);
          base64String = Convert.ToBase64String(stream.ToArray());
        }
        return true;
      }
      catch (ArgumentNullException exc)
      {
        ErrorReporting.HandleException(exc, false);
      }
      catch (ExternalException exc)
      {
        ErrorReporting.HandleException(exc, false);
      }
      return false;
    }

    /// <summary>
    /// Builds the optional viewer images, each keyed by its icon name. An icon is added only if it
    /// exists and encodes, so the map holds between none and all five entries. base64Image may
    /// still hold an earlier icon after a failed lookup, but it is read only after a successful
    /// one.
    /// </summary>
    private static Dictionary<string, string> CreateCustomImages()
    {
      var customImages = new Dictionary<string, string>();

      var base64Image = string.Empty;
      if (GetIconAsBase64String("WebviewBackgroundImage", ref base64Image))
      {
        customImages.Add("WebviewBackgroundImage", base64Image);
      }
      if (GetIconAsBase64String("WebviewProgressBarImage", ref base64Image))
      {
        customImages.Add("WebviewProgressBarImage", base64Image);
      }

      if (GetIconAsBase64String("WebviewProgressBarImageMobile", ref base64Image))
      {
        customImages.Add("WebviewProgressBarImageMobile", base64Image);
      }

      if (GetIconAsBase64String("WebviewMessageBoxImage", ref base64Image))
      {
        customImages.Add("WebviewMessageBoxImage", base64Image);
      }

      if (GetIconAsBase64String("WebviewBackgroundImageMobile", ref base64Image))
      {
        customImages.Add("WebviewBackgroundImageMobile", base64Image);
      }

      return customImages;
    }

    #endregion

    #region Save

    /// <summary>
    /// Performs the export and turns every outcome into an OpResult. Success carries a result with
    /// a fresh export id. Cancellation, exceptions, a missing export directory, exporter error
    /// codes or a missing output file give an error. The button default, camera mode and view are
    /// changed only for the export and reset in finally blocks, which also run on early returns and
    /// exceptions.
    /// </summary>
    private static async Task<OpResult<WebGLWriteResult>> SaveScene(string fileName, MemoryStream backgroundImageStream, Scene scene, Jaw jaw, Dictionary<ViewerObject, List<Tuple<string, Color>>> treePathes, Dictionary<ViewerObject, Tuple<string, double>> annotations, List<List<Image2DPart>> dicomImages, bool visibleOnly, bool writeAsHTML, string Password, AsyncAwaitHelper awHelper = null, bool allowShowPasswordNotification = true)
    {
      bool result = false;
      // Forced to 0 while exporting and restored in the outer finally, which also runs on the
      // early return for a missing export directory.
      int preserveButtonvisibility = scene.TouchScreenButtonVisibilityByDefault;
      scene.TouchScreenButtonVisibilityByDefault = 0;

      // This GUID string is given to the exporter as its export id and returned inside the success
      // result.
      WebGLWriteResult exportResult = new WebGLWriteResult(Guid.NewGuid().ToString());

      ErrorReporting.AddSessionEvent($"WebGLWriteSaveScene(FileName=\"{fileName}\", PWProtected={!string.IsNullOrEmpty(Password)})");

      string key = "";
      string salt = "";
      // With a password, a salt is generated and a key derived by PBKDF2 with HMAC-SHA256. Without
      // one, key and salt keep their initial values. Either way both are passed to the exporter
      // further down.
      if (!string.IsNullOrEmpty(Password))
      {
        // If allowed, the user is told whether this export is password protected; the two branches
        // show different messages.
        if (allowShowPasswordNotification)
          SolverenNotification.Show(ConfigBase.Translation["WebViewDataWithPassword"], ConfigBase.Translation["WebViewExportProtectionTitle"], MessageBoxImage.Information);
        
        var pbkdf2 = new PBKDF2(PBKDF2.HashAlgorithm.HMAC_SHA256, 5000, 34, 16) { PlainText = Password };
        salt = pbkdf2.GenerateSalt();
        key = pbkdf2.Compute();
      }
      else if (allowShowPasswordNotification)
      {
        SolverenNotification.Show(ConfigBase.Translation["WebViewDataWithoutPassword"], ConfigBase.Translation["WebViewExportProtectionTitle"], MessageBoxImage.Information);
      }

      try
      {
        // An HTML export also needs the plugin folder from the WebViewExportDir setting. If it is
        // unset or does not exist, an error is returned before the camera is touched.
        if (writeAsHTML)
        {
          if (string.IsNullOrWhiteSpace(ApplicationSettings.WebViewExportDir) || !Directory.Exists(ApplicationSettings.WebViewExportDir))
          {
            ErrorReporting.AddSessionEvent($"WebGLWriteSaveSceneFailedDueToWebViewExportDirMissing(FileName=\"{fileName}\", FailedDueToWebViewExportDir=\"{ApplicationSettings.WebViewExportDir}\")");
            return OpResult.FromError<WebGLWriteResult>(new DirectoryNotFoundException("WebView/WebGL Plugin-Folder missing (see setting WebViewExportDir): " + ApplicationSettings.WebViewExportDir));
          }
        }

        WebGLExporter exporter = null;

        // The guard is created before the camera is switched to perspective. It is disposed in the
        // inner finally, after the exporter.
        var viewGuard = new TemporaryViewSetupGuard(scene.Camera);
        scene.Camera.SetViewMode(ViewerCamera.ViewMode.perspective);

        try
        {
          using (new HourGlassHolder())
          {
            exporter = new WebGLExporter();
            // Jaw listeners receive the exporter before it is configured. The matching end event
            // is raised in the finally block below.
            jaw?.OnSaveSceneStartInvokeEventHandler(exporter, new EventArgs());
            exporter.SetCustomColors(CreateCustomColors());
            exporter.SetCustomImages(CreateCustomImages());
            exporter.SetMeshSimplificationParameters(ApplicationSettings.WebViewMeshSimplificationEnabled,
              ApplicationSettings.WebViewMeshSimplificationFirstQuality,
              ApplicationSettings.WebViewMeshSimplificationFirstEdgeLength,
              ApplicationSettings.WebViewMeshSimplificationSecondQuality,
              ApplicationSettings.WebViewMeshSimplificationSecondEdgeLength,
              ApplicationSettings.WebViewMeshSimplificationSecondEdgeLengthColorTexture2D);

            // Null when no background bitmap could be saved.
            exporter.SetBackgroundImage(backgroundImageStream);
            // Both view sets are computed by temporarily switching the scene's view; see
            // CreateViewMatrix.
            exporter.SetDefaultViews(CreateDefaultViews(scene));
            exporter.SetCustomViews(CreateCustomViews(scene));

            exporter.SetTreePathes(treePathes);

            exporter.SetAnnotations(annotations);

            exporter.SetKey(key);
            exporter.SetSalt(salt);
            exporter.SetEngineBuild(ErrorReporting.GetMetaData("EngineBuildString"));
            exporter.SetEngineBuildShort(ErrorReporting.GetMetaData("EngineBuildStringShort"));
            exporter.SetLanguageId(ApplicationSettings.LanguageId);
            exporter.SetExportTruSmile(ApplicationSettings.WebViewExportTruSmile);
            if (jaw != null)
              exporter.SetDesignId(jaw.DesignGUID);
            exporter.SetExportId(exportResult.ExportId);

            // User screenshots are sent only when the jaw has screenshot data and the setting
            // allows it. Of those, only screenshots flagged for the scene target are passed on,
            // each as its caption and raw image bytes.
            if ((jaw != null) && jaw.ScreenshotsData != null && jaw.ScreenshotsData.Screenshots != null && ApplicationSettings.WebViewExportScreenshots)
            {
              var screenshots = jaw.ScreenshotsData.Screenshots.Where(x =>
    x.ExportTargets.HasFlag(ScreenshotExportTargets.Scene)).Select(x => new Tuple<string, byte[]>(x.Caption, x.ScreenshotData)).ToList();
              exporter.AddUserScreenshots(screenshots);
            }

            // Without a helper the export runs synchronously. With one it runs through
            // callFuncAsync and gets the helper's watchdog. A cancellation detected afterwards
            // becomes a UserBreakException, which is returned as an error below.
            if (awHelper == null)
              result = exporter.ExportScene(scene, visibleOnly, writeAsHTML, fileName: fileName, ApplicationSettings.WebViewExportDir);
            else
            {
              await awHelper.callFuncAsync(() =>
              {
                result = exporter.ExportScene(scene, visibleOnly, writeAsHTML, fileName, ApplicationSettings.WebViewExportDir, awHelper.WatchDog);
              });
              if (awHelper.WatchDog != null && awHelper.CancellationPending)
                throw new UserBreakException();
            }

            // Exporter error codes override a true result. They are logged as a
            // semicolon-separated list, so codes 4 and 6 become "4;6", and handleErrorCodes shows
            // them to the user.
            var errorCodes = new List<int>();
            if (exporter.GetErrorCodes(ref errorCodes))
            {
              result = false;

              string errorCodesInfo = String.Join(";", errorCodes);
              ErrorReporting.AddSessionEvent($"WebGLWriteSaveSceneFailedWithExporterErrorCodes(FileName=\"{fileName}\", ErrorCodes={errorCodesInfo})");
              handleErrorCodes(exporter, writeAsHTML);
            }

            // A reported success with no file at fileName becomes an exception, which the generic
            // catch below logs and returns as an error.
            if (result && !File.Exists(fileName))
              throw new Exception("WebGLWriteSaveSceneFailedDueToExportSceneNotWritingFile");

            // Disposing and nulling here makes the finally block skip a second dispose, so on the
            // normal path the end event receives null. After an exception the live exporter goes
            // to the handler and is then disposed, and any error from Dispose is ignored.
            exporter.Dispose();
            exporter = null;
          }
        }
        catch (UserBreakException uexc)
        {
          // Cancellations are returned as errors without a session event, unlike other exceptions.
          return OpResult.FromError<WebGLWriteResult>(uexc);
        }
        catch (System.OperationCanceledException oexc)
        {
          return OpResult.FromError<WebGLWriteResult>(oexc);
        }
        catch (Exception exc)
        {
          ErrorReporting.AddSessionEvent($"WebGLWriteSaveSceneFailedDueToException(FileName=\"{fileName}\", Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc)})");
          return OpResult.FromError<WebGLWriteResult>(exc);
        } 
        finally
        {
          jaw?.OnSaveSceneEndInvokeEventHandler(exporter, new EventArgs());
          if (exporter != null)
          {
            try
            {
              exporter.Dispose();
            }
            catch
            {/* don't mind */}
            exporter = null;
          }
          viewGuard.Dispose();
        }

      } 
      finally
      {
        scene.TouchScreenButtonVisibilityByDefault = preserveButtonvisibility;
      }

      // A false result here means ExportScene returned false or error codes were reported; that
      // case yields the generic "UnknownError".
      if (result)
      {
        ErrorReporting.AddSessionEvent($"WebGLWriteSaveSceneFinished(FileName=\"{fileName}\")");
        return OpResult.FromSuccess<WebGLWriteResult>(exportResult);
      }
      else
      {
        ErrorReporting.AddSessionEvent($"WebGLWriteSaveSceneFailed(FileName=\"{fileName}\")");
        return OpResult.FromError<WebGLWriteResult>("UnknownError");
      }
    }

    /// <summary>
    /// One camera view to export. It holds either a stored ViewDefinition, leaving the axes null,
    /// or an explicit right/up/look axis triple. The factories ask the scene for the view at a
    /// configured angle and fall back to fixed unit axes when the scene cannot supply one.
    /// </summary>
    class WebGLView
    {
      public string DisplayedName;
      public Vec3? RightAxis, UpAxis, LookAxis;
      public bool IsDefaultView;
      public ViewDefinition ViewDefinition;

      public WebGLView(ViewDefinition vd)
      {
        DisplayedName = vd.Name;
        ViewDefinition = vd;
      }

      public WebGLView(string displayedName, Vec3? rightAxis, Vec3? upAxis, Vec3? lookAxis, bool isDefaultView = false)
      {
        DisplayedName = displayedName;
        RightAxis = rightAxis;
        UpAxis = upAxis;
        LookAxis = lookAxis;
        IsDefaultView = isDefaultView;
      }

      public static WebGLView CreateDefaultView()
      {
        return new WebGLView("View Default", null, null, null, true);
      }

      /// <summary>
      /// Uses DefaultViewAngle3; the other factories use angles 4 (right), 6 (top), 5 (bottom), 1
      /// (front) and 2 (back). If the lookup fails, this view looks along +X, with +Y as right and
      /// +Z as up.
      /// </summary>
      public static WebGLView CreateLeftView(Scene scene)
      {
        if (!scene.GetDefaultViewByAngleValue(ApplicationSettings.DefaultViewAngle3, ApplicationSettings.ToolbarShowDefaultViewsZoomsToFullScene, false, true, 0.0, out Vec3 axisRight, out Vec3 axisUp, out Vec3 axisLook))
          return new WebGLView("View Left", new Vec3(0.0, 1.0, 0.0), new Vec3(0.0, 0.0, 1.0), new Vec3(1.0, 0.0, 0.0));

        return new WebGLView("View Left", axisRight, axisUp, axisLook);
      }

      public static WebGLView CreateRightView(Scene scene)
      {
        if (!scene.GetDefaultViewByAngleValue(ApplicationSettings.DefaultViewAngle4, ApplicationSettings.ToolbarShowDefaultViewsZoomsToFullScene, false, true, 0.0, out Vec3 axisRight, out Vec3 axisUp, out Vec3 axisLook))
          return new WebGLView("View Right", new Vec3(0.0, -1.0, 0.0), new Vec3(0.0, 0.0, 1.0), new Vec3(-1.0, 0.0, 0.0));
        return new WebGLView("View Right", axisRight, axisUp, axisLook);
      }

      public static WebGLView CreateTopView(Scene scene)
      {
        if (!scene.GetDefaultViewByAngleValue(ApplicationSettings.DefaultViewAngle6, ApplicationSettings.ToolbarShowDefaultViewsZoomsToFullScene, false, true, 0.0, out Vec3 axisRight, out Vec3 axisUp, out Vec3 axisLook))
          return new WebGLView("View Top", new Vec3(-1.0, 0.0, 0.0), new Vec3(0.0, 1.0, 0.0), new Vec3(0.0, 0.0, 1.0));
        return new WebGLView("View Top", axisRight, axisUp, axisLook);
      }

      public static WebGLView CreateBottomView(Scene scene)
      {
        if (!scene.GetDefaultViewByAngleValue(ApplicationSettings.DefaultViewAngle5, ApplicationSettings.ToolbarShowDefaultViewsZoomsToFullScene, false, true, 0.0, out Vec3 axisRight, out Vec3 axisUp, out Vec3 axisLook))
          return new WebGLView("View Bottom", new Vec3(1.0, 0.0, 0.0), new Vec3(0.0, 1.0, 0.0), new Vec3(0.0, 0.0, -1.0));
        return new WebGLView("View Bottom", axisRight, axisUp, axisLook);
      }

      public static WebGLView CreateFrontView(Scene scene)
      {
        if (!scene.GetDefaultViewByAngleValue(ApplicationSettings.DefaultViewAngle1, ApplicationSettings.ToolbarShowDefaultViewsZoomsToFullScene, false, true, 0.0, out Vec3 axisRight, out Vec3 axisUp, out Vec3 axisLook))
          return new WebGLView("View Front", new Vec3(1.0, 0.0, 0.0), new Vec3(0.0, 1.0, 0.0), new Vec3(0.0, -1.0, 0.0));
        return new WebGLView("View Front", axisRight, axisUp, axisLook);
      }

      public static WebGLView CreateBackView(Scene scene)
      {
        if (!scene.GetDefaultViewByAngleValue(ApplicationSettings.DefaultViewAngle2, ApplicationSettings.ToolbarShowDefaultViewsZoomsToFullScene, false, true, 0.0, out Vec3 axisRight, out Vec3 axisUp, out Vec3 axisLook))
          return new WebGLView("View Back", new Vec3(-1.0, 0.0, 0.0), new Vec3(0.0, 0.0, 1.0), new Vec3(0.0, 1.0, 0.0));
        return new WebGLView("View Back", axisRight, axisUp, axisLook);
      }
    }

    /// <summary>
    /// Builds the six standard views, each keyed by its displayed name and valued with the matrix
    /// from CreateViewMatrix. When the scene currently has a view definition, a "Default view"
    /// entry is added first. The six names differ, so these Add calls cannot collide.
    /// </summary>
    private static Dictionary<string, Matrix4> CreateDefaultViews(Scene scene)
    {
      var viewsMap = new Dictionary<string, Matrix4>();

      //If the current is a custom view then create the custom view
      if (scene.ViewDefinition != null)
      {
        var customView = new WebGLView(scene.ViewDefinition);
        viewsMap.Add("Default view", CreateViewMatrix(scene, customView));
      }

      var bottomView = WebGLView.CreateBottomView(scene);
      var topView = WebGLView.CreateTopView(scene);
      var rightView = WebGLView.CreateRightView(scene);
      var leftView = WebGLView.CreateLeftView(scene);
      var backView = WebGLView.CreateBackView(scene);
      var frontView = WebGLView.CreateFrontView(scene);

      viewsMap.Add(bottomView.DisplayedName, CreateViewMatrix(scene, bottomView));
      viewsMap.Add(topView.DisplayedName, CreateViewMatrix(scene, topView));
      viewsMap.Add(rightView.DisplayedName, CreateViewMatrix(scene, rightView));
      viewsMap.Add(leftView.DisplayedName, CreateViewMatrix(scene, leftView));
      viewsMap.Add(backView.DisplayedName, CreateViewMatrix(scene, backView));
      viewsMap.Add(frontView.DisplayedName, CreateViewMatrix(scene, frontView));

      return viewsMap;
    }

    /// <summary>
    /// Turns each non-null custom view into a matrix keyed by its name. Repeated names get
    /// underscores until they are unique: three views named "Occlusal" become "Occlusal",
    /// "Occlusal_" and "Occlusal__". The map is empty when the scene has no custom views.
    /// </summary>
    private static Dictionary<string, Matrix4> CreateCustomViews(Scene scene)
    {

      var viewsMap = new Dictionary<string, Matrix4>();

      if (scene.CustomViews != null && scene.CustomViews.Count > 0)
      {
        foreach (var viewDefinition in scene.CustomViews)
        {
          if (viewDefinition == null)
            continue;
          var view = new WebGLView(viewDefinition);

          string displayName = view.DisplayedName;
          while (viewsMap.ContainsKey(displayName))
            displayName = displayName + "_";

          viewsMap.Add(displayName, CreateViewMatrix(scene, view));
        }
      }
      return viewsMap;
    }

    /// <summary>
    /// Switches the scene to the given view, reads back its axes and camera position, packs them
    /// into a matrix, then restores the saved size and view definition. A stored definition is
    /// applied directly. An axis triple is applied and then zoomed to the full scene. A view with
    /// neither yields the scene's current view.
    /// </summary>
    private static Matrix4 CreateViewMatrix(Scene scene, WebGLView view)
    {
      var cameraMatrix = Matrix4.Identity;

      var savedSceneSize = scene.Size;
      
      var savedViewDefinition = scene.ViewDefinition;

      // switch view to booked view
      var center = scene.SceneBox.Center;
      if (view.ViewDefinition != null)
      {
        scene.ViewDefinition = view.ViewDefinition;
      }
      else if (view.RightAxis != null && view.UpAxis != null && view.LookAxis != null)
      {
        scene.SetViewAxes(view.RightAxis.Value, view.UpAxis.Value, view.LookAxis.Value);
        scene.ZoomToFullScene(true);
      }

      // save state
      var axisRight = scene.ViewAxisRight;
      var axisUp = scene.ViewAxisUp;
      var axisLook = scene.ViewAxisZ;
      // Layout: the first three rows hold the right, up and look axes, with the view centre's x, y
      // and z in the fourth column. The last row holds the camera position and the zoom factor.
      // Centre and zoom come from scene.ViewDefinition after the switch.
      var camPos = scene.ViewPosition;

      // prepare matrix
      cameraMatrix = new Matrix4(
        axisRight.x, axisRight.y, axisRight.z, scene.ViewDefinition.ViewCenter.x,
        axisUp.x, axisUp.y, axisUp.z, scene.ViewDefinition.ViewCenter.y,
        axisLook.x, axisLook.y, axisLook.z, scene.ViewDefinition.ViewCenter.z,
        camPos.x, camPos.y, camPos.z, scene.ViewDefinition.ZoomFactor);

      // restore state
      scene.Size = savedSceneSize;
      // Restoring size and definition lets each of the consecutive calls from CreateDefaultViews
      // and CreateCustomViews start from the same scene state.
      scene.ViewDefinition = savedViewDefinition;

      return cameraMatrix;
    }

    /// <summary>
    /// Reads the exporter's error codes again and shows one translated line per code from 1 to 10
    /// in an error notification, titled for HTML or web-view export. Other codes add no line.
    /// Returns the number of codes read.
    /// </summary>
    private static int handleErrorCodes(WebGLExporter exporter, bool writeAsHTML)
    {
      var errorCodes = new List<int>();

      if (exporter.GetErrorCodes(ref errorCodes))
      {
        StringBuilder messageBuilder = new StringBuilder();

        for (int i = 0; i < errorCodes.Count; ++i)
        {
          switch (errorCodes[i])
          {
            case 1:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMInvalidContextError"]);
              break;
            case 2:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMInvalidArgumentError"]);
              break;
            case 3:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMInvalidOperationError"]);
              break;
            case 4:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMInvalidMeshError"]);
              break;
            case 5:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMOutOfMemoryError"]);
              break;
            case 6:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMFileError"]);
              break;
            case 7:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMBadFormatError"]);
              break;
            case 8:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMLzmaError"]);
              break;
            case 9:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMInternalError"]);
              break;
            case 10:
              messageBuilder.AppendLine(ConfigBase.Translation["CTMUnsupportedFormatVersionError"]);
              break;
          }
        }

        var m = messageBuilder.ToString();
        SolverenNotification.Show(m, writeAsHTML ? ConfigBase.Translation["HTMLExportErrorTitle"] : ConfigBase.Translation["WebViewExportErrorTitle"], MessageBoxImage.Error);
      }

      return errorCodes?.Count ?? 0;
    }

    #region DICOM exporting

    /// <summary>
    /// For each DICOM head scan and each implant of the jaw, renders a set of cross-section images
    /// around the implant. The result holds one list per scan and implant pair that produced
    /// images, with scans in the outer loop. Returns an empty list when the per-implant count
    /// setting is below 1 or the jaw has no head scans.
    /// </summary>
    public static List<List<Image2DPart>> GenerateDicomCrossSectionImages(Scene scene, Jaw jaw, bool visibleOnly)
    {
      var dicomImages = new List<List<Image2DPart>>();

      //Assume that no DICOM export should be done if the number of pictures per object is 0
      if (ApplicationSettings.WebViewDicomImageExportImageCountPerImplant < 1)
      {
        return dicomImages;
      }

      var dicomHeadScans = jaw.DicomHeadScans;

      if (dicomHeadScans.Count < 1)
      {
        return dicomImages;
      }

      foreach (var dicom in dicomHeadScans)
      {
        foreach (var toothPart in jaw.AllPartsOfType(ToothPartType.Implant))
        {
          if (visibleOnly && !toothPart.Visible)
            continue;
          var location = toothPart.Location;
          var axisOcclusal = toothPart.AxisOcclusal;
          var axisMesial = toothPart.AxisMesial;
          // Third axis of the implant frame, perpendicular to both the mesial and the occlusal
          // axes.
          var axisBuccolingual = axisMesial.Cross(axisOcclusal);

          var boundingBoxO = toothPart.BoundingBoxO;

          // Half the implant box's span along the occlusal axis plus the configured margin gives
          // the vertical half-extent. A span from -4 to 8 with margin 2 gives 6 + 2 = 8.
          boundingBoxO.GetSpan(axisOcclusal, out var start, out var end, location);
          var spaceAroundImplant = (end - start) * 0.5 + ApplicationSettings.WebViewDicomImageExportSpaceAroundImplant;
          OBox3 regionBox = new OBox3(location, axisOcclusal, axisMesial, axisBuccolingual);
          regionBox.ExtendBy(boundingBoxO);
          // Diagonal of the region box's second and third axis lengths plus the margin. Lengths 3
          // and 4 with margin 2 give 5 + 2 = 7, which becomes the horizontal half-extent of each
          // slice.
          var radius = Math.Sqrt(regionBox.AxisLengths[1] * regionBox.AxisLengths[1] + regionBox.AxisLengths[2] * regionBox.AxisLengths[2]) + ApplicationSettings.WebViewDicomImageExportSpaceAroundImplant;

          // The markers are added to the live scene and removed again once the slices are generated.
          var boundingBoxMarker = scene.AddBoxMarker(boundingBoxO, Color.Red);
          boundingBoxMarker.Wireframe = true;
          var regionBoxMarker = scene.AddBoxMarker(regionBox, Color.Green);
          regionBoxMarker.Wireframe = true;

          List<Image2DPart> dicomImageParts;
          // The finally block removes both markers from the scene even when slice generation
          // throws.
          try
          {
            dicomImageParts = GenerateDicomCrossSectionImages(scene, dicom, axisOcclusal * spaceAroundImplant, axisMesial * radius, location, ApplicationSettings.WebViewDicomImageExportImageCountPerImplant, ApplicationSettings.WebViewDicomImageExportImageResolutionFactor);
          }
          finally
          {
            scene.RemoveObject(boundingBoxMarker);
            scene.RemoveObject(regionBoxMarker);
          }

          // Pairs without images are skipped. The images of the others are named by the implant's
          // tooth number.
          if (dicomImageParts.Count == 0)
          {
            continue;
          }

          dicomImages.Add(dicomImageParts);

          foreach (var image2DPart in dicomImageParts)
          {
            image2DPart.NameShort = toothPart.Tooth.ToothNumber.ToString();
          }
        }
      }

      return dicomImages;
    }


    /// <summary>
    /// Renders numImages slices of one DICOM scan in a separate scene that shares the viewer with
    /// the given one. axisUp and axisRight arrive as half-extent vectors; their doubled lengths set
    /// the image size before both are normalized. Slices are spaced π/numImages apart around axisUp
    /// through center, so together they cover a half turn: four slices lie at 0°, 45°, 90° and
    /// 135°.
    /// </summary>
    static List<Image2DPart> GenerateDicomCrossSectionImages(Scene scene, DicomObject dicom, Vec3 axisUp, Vec3 axisRight, Vec3 center, int numImages, double imageResolutionFactor)
    {
      var dicomImageParts = new List<Image2DPart>();

      using Scene chartScene = new Scene();
      // The chart scene shares with the live scene, is initialized, and is disposed when the
      // method returns. The image parts themselves are created against the live scene.
      chartScene.ViewerSharingParent = scene;
      chartScene.Initialize();

      chartScene.BackColor = System.Drawing.Color.Black;

      var dicomData = new DicomScan(chartScene);

      // A new voxel object over the same scan takes over its display window and world transform,
      // so the slices match the live scan's placement and contrast.
      dicomData.SetObject3D(new VoxelationObject(chartScene, dicom));

      dicomData.CurrentWindow = (dicom as DicomScan).CurrentWindow;
      dicomData.MatrixToWorld = dicom.MatrixToWorld;
      dicomData.IsAddedToViewer = true;

      dicomData.VisualizationType = VoxelationObject.VisualizationMode.ShadedX;
      dicomData.StippleAlpha = false;
      // width comes from axisUp and height from axisRight; both are full lengths, twice the
      // half-extents passed in.
      double width = axisUp.Length * 2.0;
      double height = axisRight.Length * 2.0;

      axisUp.Normalize();
      axisRight.Normalize();

      var normal = axisRight.Cross(axisUp);
      // The finest voxel spacing of the first image sets the sampling: resolution = ceil(factor *
      // height / minSpacing). For example, factor 1, height 20 and spacing 0.25 give 80.
      var minSpacing = Math.Min(dicom.LoadedSeries.Images[0].Spacing[0], Math.Min(dicom.LoadedSeries.Images[0].Spacing[1], dicom.LoadedSeries.Images[0].Spacing[2]));
      int resolution = (int)Math.Ceiling((imageResolutionFactor * height) / minSpacing);
      var rotation = Matrix4.Rotation(axisUp, Math.PI / numImages, center);
      for (int i = 0; i < numImages; i++)
      {
        // Each slice clips the scan with a plane through center whose normal is the current right
        // × up direction.
        CPlane plane = new CPlane(normal, center);

        dicomData.SetClipPlane(0, plane);

        // The rectangle starts half its diagonal back from center and spans axisRight*height by
        // axisUp*width, so it is centred on center.
        var im = chartScene.DrawToImage(center - (axisRight * height + axisUp * width) * 0.5, axisRight * height, axisUp * width, resolution);

        var image2dPart = new Image2DPart(scene, im, false, "image");

        var xLength = image2dPart.BoundingBox.GetAxis(0).Length;
        var yLength = image2dPart.BoundingBox.GetAxis(1).Length;

        // Places the image in the world. Its bounding-box axes are scaled onto the half-extents
        // along axisRight and along the negated axisUp, with normal as third axis and center as
        // origin.
        image2dPart.MatrixToWorld = Matrix4.TransformationToCoordinateSystem(axisRight * height * 0.5 / xLength, -axisUp * width * 0.5 / yLength, normal, center);

        dicomImageParts.Add(image2dPart);

        //Rotate the coordinate system around the occlusal/up axis to create multiple cross sections 
        axisRight = rotation.MultDirMatrix(axisRight);
        // Only the right axis and the normal turn; axisUp stays fixed because it is the rotation
        // axis.
        normal = rotation.MultDirMatrix(normal);

      }

      return dicomImageParts;
    }
    #endregion

      #endregion

    }
}
