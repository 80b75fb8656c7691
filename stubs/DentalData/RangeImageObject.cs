// Stand-in for the host program's DentalData.RangeImageObject; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class RangeImageObject : DentalBaseDotNet.ViewerObject
    {
        public class ColorModelByDistancesParams
        {
            public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, Vertex>> out_max_distance_per_collider = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, Vertex>>();
            public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, Vertex>> out_min_distance_per_collider = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, Vertex>>();
        }
        public RangeImageObject(Scene scene, double width, double height, int pixelsX, int pixelsY) : base(scene)
        {
        }
        public int RenderModelAlgorithmType { get; set; }
        public int LastTransformationChangedNumber { get; private set; }
        public void UpdateLastTransformationChangedTimeAndNumber()
        {
            LastTransformationChangedNumber++;
        }
        // The range image (rendering depths, distances) is engine work: nothing is rendered, no distance is known.
        public void Clear()
        {
        }
        public double GetDistance(DentalBaseDotNet.Vec3 point)
        {
            return double.NaN;
        }
        public void InitRangeImageGPURenderer(bool cpuOnly)
        {
        }
        public void RangeImageGPURendererAutoSyncToGPUVersionIfRequired()
        {
        }
        public void RenderModel(DentalBaseDotNet.ViewerObject model, System.Collections.Generic.List<DentalBaseDotNet.CPlane> planes = null, int from = 0, int to = 0, int maxThreads = 1)
        {
        }
        public void RenderModels(System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> models, System.Collections.Generic.List<DentalBaseDotNet.CPlane> planes = null, int from = 0, int to = 0, int maxThreads = 1)
        {
        }
        // Colouring a model by its distances to range images is engine work: nothing is coloured and
        // the per-collider results stay empty.
        public static void ColorModelByDistances(DentalBaseDotNet.ViewerObject model, int textureRegion, double minDistance, double maxDistance, System.Collections.Generic.List<RangeImageObject> colliders, ColorModelByDistancesParams cparams)
        {
        }
        public void SaveToDebugFilePGM(string fileName, bool normalize)
        {
        }
        public DentalBaseDotNet.ViewerObject Triangulate(bool closed)
        {
            return null;
        }
    }
}
