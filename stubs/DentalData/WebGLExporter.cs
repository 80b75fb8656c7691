// Stand-in for the host program's DentalData.WebGLExporter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class WebGLExporter : System.IDisposable
    {
        public void Dispose()
        {
        }

        public void SetCustomColors(System.Collections.Generic.Dictionary<string, System.Tuple<string, float>> customColors)
        {
        }

        public void SetCustomImages(System.Collections.Generic.Dictionary<string, string> customImages)
        {
        }

        public void SetMeshSimplificationParameters(bool enabled, double firstQuality, double firstEdgeLength, double secondQuality, double secondEdgeLength, double secondEdgeLengthColorTexture2D)
        {
        }

        public void SetBackgroundImage(System.IO.MemoryStream backgroundImage)
        {
        }

        public void SetDefaultViews(System.Collections.Generic.Dictionary<string, DentalBaseDotNet.Matrix4> views)
        {
        }

        public void SetCustomViews(System.Collections.Generic.Dictionary<string, DentalBaseDotNet.Matrix4> views)
        {
        }

        public void SetTreePathes(System.Collections.Generic.Dictionary<DentalBaseDotNet.ViewerObject, System.Collections.Generic.List<System.Tuple<string, System.Drawing.Color>>> treePathes)
        {
        }

        public void SetAnnotations(System.Collections.Generic.Dictionary<DentalBaseDotNet.ViewerObject, System.Tuple<string, double>> annotations)
        {
        }

        public void SetKey(string key)
        {
        }

        public void SetSalt(string salt)
        {
        }

        public void SetEngineBuild(string engineBuild)
        {
        }

        public void SetEngineBuildShort(string engineBuildShort)
        {
        }

        public void SetLanguageId(string languageId)
        {
        }

        public void SetExportTruSmile(bool exportTruSmile)
        {
        }

        public void SetDesignId(string designId)
        {
        }

        public void SetExportId(string exportId)
        {
        }

        public void AddUserScreenshots(System.Collections.Generic.List<System.Tuple<string, byte[]>> screenshots)
        {
        }

        /// <summary>Engine: the host's exporter writes the scene; the stand-in writes nothing.</summary>
        public bool ExportScene(Scene scene, bool visibleOnly, bool writeAsHTML, string fileName, string pluginDir, DentalBaseDotNet.AsyncOperationWatchDog watchDog = null)
        {
            return false;
        }

        public bool GetErrorCodes(ref System.Collections.Generic.List<int> errorCodes)
        {
            return false;
        }
    }
}
