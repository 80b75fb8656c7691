// Stand-in for the host program's DentalBaseDotNet.VoxelationObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class VoxelationObject
    {
        public enum VisualizationMode
        {
            CuttextureView,
            CuttextureViewPrimaryViewer,
            CuttextureViewTranslucent,
            CuttextureViewTranslucentPrimaryViewer,
            Implant,
            ImplantMIP,
            ImplantMIPSmall,
            ImplantPanoramic,
            Mesh,
            MeshMIP,
            MeshMIPSmall,
            MeshSTL,
            MipLabial,
            OortCutView,
            OortCutViewPrimaryViewer,
            OortCutViewTranslucent,
            OortCutViewTranslucentPrimaryViewer,
            TransversalView,
            constabc,
            curved,
            fbdtde,
            IsNull,
            IsThreadedEntireVolume,
            ShadedX,
            HeadScan,
            TBS_XRAY,
            XRay,
        }

        public VoxelationObject(DentalData.Scene scene, DentalData.DicomObject dicomObject)
        {
        }
    }
}
