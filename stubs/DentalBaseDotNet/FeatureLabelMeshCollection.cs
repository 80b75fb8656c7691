// Stand-in for the host program's DentalBaseDotNet.FeatureLabelMeshCollection; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class FeatureLabelMeshCollection
    {
        public enum FeatureLabelSegmentationTypes : long
        {
            HiResAlphaWrap = 1L << 40
        }
    }
}
