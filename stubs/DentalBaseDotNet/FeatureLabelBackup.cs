// Stand-in for the host program's DentalBaseDotNet.FeatureLabelBackup; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// Every member here is empty: nothing is saved, restored or activated.
    /// </summary>
    public class FeatureLabelBackup : System.IDisposable
    {
        public void Dispose()
        {
        }
        public FeatureLabelBackup(ViewerObject obj, bool all, ulong labels = 0)
        {
        }
        public FeatureLabelBackup(ViewerObject obj, bool all, FeatureLabelMeshCollection.FeatureLabelSegmentationTypes labels)
        {
        }
        public void Restore(FeatureLabelMeshCollection.FeatureLabelSegmentationTypes labels)
        {
        }
        public void ActivateFeatureLabelsFromBackupInCurrentMesh(FeatureLabel labels)
        {
        }
    }
}
