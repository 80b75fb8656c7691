/*
 * Wraps a scene file and its project file name so the scene can be shown in a list, with null-safe
 * file properties and a lookup for a saved screenshot to use as its preview. A WPF multi-value
 * converter builds a short display label from a project file name and a scene file path. It strips
 * the project name from the front of the scene name, trims separator characters and capitalises
 * the first letter. The converter expects values[0] to be the project file and values[1] the scene
 * file. On any exception it writes the inputs to Trace and falls back to the raw scene value or
 * the single given value.
 */
using DentalData;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace DentalHelperLib
{
    public class SceneFileFastPreviewDisplayInformation
    {
        private FileInfo _FileInfo;
        private string _ProjectFileName;

        public SceneFileFastPreviewDisplayInformation(FileInfo fi, string projectFile)
        {
            _FileInfo = fi;
            _ProjectFileName = projectFile;
        }

        public FileInfo FileInfo
        {
            get { return _FileInfo; }
        }

        public string ProjectFileName
        {
            get { return _ProjectFileName; }
        }

        public static SceneFileFastPreviewDisplayInformation FromFileInfo(FileInfo fi, string projectFile)
        {
            return new SceneFileFastPreviewDisplayInformation(fi, projectFile);
        }

        public string FullName
        {
            get
            {
                // With no FileInfo, FullName and Name return null and LastWriteTime returns
                // DateTime.MinValue, so a file-less entry still binds without throwing.
                if (_FileInfo == null)
                    return null;

                return _FileInfo.FullName;
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                if (_FileInfo == null)
                    return DateTime.MinValue;

                return _FileInfo.LastWriteTime;
            }
        }

        public string Name
        {
            get
            {
                if (_FileInfo == null)
                    return null;

                return _FileInfo.Name;
            }
        }

        /// <summary>
        /// This is recomputed on every read, so HasPreviewImage followed by PreviewImage checks the
        /// disk twice. The first existing screenshot wins in the order .png, .jpg, .jpeg.
        /// </summary>
        public string PreviewImageFileName
        {
            get
            {
                if (!DentalData.Config.ApplicationSettings.SaveSceneScreenshotToImageFileUseAsPreviewOnLoad)
                    return null;

                var sceneFileName = FullName;
                if (String.IsNullOrEmpty(sceneFileName))
                    return null;

                string[] possibleExtensions = new[] { ".png", ".jpg", ".jpeg" };

                foreach (string p in possibleExtensions)
                {
                    var previewImageFileName = SceneFile.SaveSceneFileGenerateDefaultScreenshotName(
                        sceneFileName,
                        p);
                    try
                    {
                        if (System.IO.File.Exists(previewImageFileName))
                            return previewImageFileName;
                    }
                    catch
                    {
                        // A failure while checking one candidate ends the search with no preview,
                        // and the remaining extensions are not tried.
                        return null;
                    }
                }

                return null;
            }
        }

        public bool HasPreviewImage
        {
            get
            {
                return !String.IsNullOrEmpty(PreviewImageFileName);
            }
        }

        public BitmapSource PreviewImage
        {
            get
            {
                if (!HasPreviewImage)
                    return null;

                return DentalConfig.IconProvider.LoadIconByFileName(PreviewImageFileName, false);
            }
        }
    }


    public class SceneDisplayedFileNameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // This throw goes to the catch below, which for a single value still returns that
                // value or its file name.
                if (values == null || values.Count() < 2)
                    throw new Exception("SceneDisplayedFileNameConverter needs 2 values");

                // With shortening off, the project name is ignored and the scene's file name is
                // shown with its extension.
                if (!DentalData.Config.ApplicationSettings.LoadSceneShortenFileNames)
                    return Path.GetFileName(values[1] as string);

                var projectFileName = values[0] as string;
                var sceneFileName = values[1] as string;

                // Example: project "C:\P\Case12.dentalProject" and scene "C:\P\Case12 -
                // Upper.dentalCAD" give "Case12 - Upper" and "Case12". The prefix match leaves " -
                // Upper", and the trim turns it into "Upper".
                var sceneNameOnly = Path.GetFileNameWithoutExtension(sceneFileName);
                projectFileName = Path.GetFileNameWithoutExtension(projectFileName);

                var textShouldBeShortened = sceneNameOnly;

                // The match ignores case. A null project name makes IndexOf throw, which sends
                // control to the catch fallback. An empty one matches at 0 and leaves the text
                // unchanged.
                if (textShouldBeShortened.IndexOf(projectFileName, StringComparison.OrdinalIgnoreCase) == 0) // Begins with projectFileName
                {
                    if (textShouldBeShortened.Length > projectFileName.Length)
                        textShouldBeShortened = textShouldBeShortened.Substring(projectFileName.Length);
                    else
                    {
                        // The scene name equals the project name, so nothing distinctive remains
                        // and the translated default label is used instead.
                        textShouldBeShortened = DentalConfig.ConfigBase.Translation["SceneListDisplayNameDefault"];
                    }
                }

                // Trim only removes these characters from both ends. Separators inside the name,
                // such as "Case1--Repaired", stay.
                textShouldBeShortened = textShouldBeShortened.Trim(new char[]{
                                        ' ' // Remove leading spaces, as these scenes are sorted by name
                                        ,'-' // Sometimes users add '-' to the name: Groesse_14-Case1 [not IsFromManyPossibleSceneWithCommonSceneNamePrefix], or Case1--Repaired, recognize this
                    ,'_' // Sometimes users add '_' to the name: Groesse_14_Case1 [not IsFromManyPossibleSceneWithCommonSceneNamePrefix], or Case1__Repaired, recognize this
                    ,'\"' // Remove trailing leftovers from "Project_1.dentalProject" - "Project_1"" .iges
                    ,'\'' // Remove trailing leftovers from "Project_1.dentalProject" - "Project_1"" .iges
                    ,'.'
                                    });

                bool parsed;
                // A parameter that parses as true returns the trimmed text as is. That skips the
                // empty-text fallback and the capitalisation, so it can return an empty string.
                if (parameter != null && bool.TryParse(parameter.ToString(), out parsed))
                {
                    if (parsed)
                        return textShouldBeShortened;
                }

                // Example: scene "Case12_" with project "Case12" leaves "_", which trims to "".
                // The full scene name "Case12_" is shown instead.
                if (textShouldBeShortened.Length <= 0)
                    return sceneNameOnly;

                if (textShouldBeShortened.Length == 1)
                    return textShouldBeShortened.ToUpper(); // Add leading letter upper case (Automatic)

                // ToUpper here uses the current thread culture, not the culture argument passed to
                // Convert.
                return textShouldBeShortened.Substring(0, 1).ToUpper() + textShouldBeShortened.Substring(1); // Add leading letter upper case (Automatic)
            }
            catch (Exception exc)
            {
                // string.Join turns null elements into empty strings, so a missing binding value
                // appears as '' in the log line.
                var cursedStringForLog = values == null || values.Count() == 0 ? "[none]" : "'" + string.Join("', '", values) + "'";
                System.Diagnostics.Trace.WriteLine("SceneDisplayedFileNameConverter crashed with Input " + cursedStringForLog + ", exc=" + exc);

                // An existing file is reduced to its name. Any other text, such as a path that
                // does not resolve, is shown unchanged.
                if (values != null && values.Count() >= 2 && values[1] != null)
                    if (File.Exists(values[1].ToString()))
                        return Path.GetFileName(values[1].ToString());
                    else
                        return values[1].ToString();

                if (values != null && values.Count() == 1 && values[0] != null)
                    if (File.Exists(values[0].ToString()))
                        return Path.GetFileName(values[0].ToString());
                    else
                        return values[0].ToString();

                return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return DentalGUIHelper.ConverterHelper.DoNothingBindingArray(targetTypes.Length);
        }
    }
}
