// Stand-in for the host program's DentalBaseDotNet.VoxelationObject; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class VoxelationObject : ViewerObject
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
            ColorAll,
            DENTALMORPHIC_PANORAMIC_CUT,
            DENTAL_MORPHIC_3D,
            Density,
            FDM_MPR,
            KERNEL_CORRECTED_3D,
            KERNEL_CORRECTED_PANORAMIC_CUT,
            KERNEL_CORRECTED_PANORAMIC_RECONSTRUCTION,
            KERNEL_CORRECTED_VOLUMEN_RECONSTRUCTION,
            Labeling,
            PANORAMIC_RECONSTRUCTION,
            ShowVolume,
            Stipple_mip,
            VOLUMEN_RECONSTRUCTION,
            VOLUME_RAYCAST_OUTLINED,
            XRAY_PANORAMIC,
            XRay,
            HeadScan,
            TBS_XRAY
        }

        public enum density_t
        {
            Air_t,
            Bone,
            Bone_t,
            Fat_t,
            Inner,
            Soft_t,
            bone,
            metal,
            softtissue,
            teeth,
        }

        public System.Collections.Generic.Dictionary<density_t, float> DensityReferenceValues { get; } = new System.Collections.Generic.Dictionary<density_t, float>();
        public float GetDensityReferenceValue(density_t densityType) { return DensityReferenceValues.TryGetValue(densityType, out float v) ? v : 0f; }
        public void SetDensityReferenceValue(density_t densityType, float value) { DensityReferenceValues[densityType] = value; }

        public VoxelationObject(DentalData.Scene scene, DentalData.DicomObject dicomObject)
        {
        }
        public VoxelationObject() { }
        public VoxelationObject(DentalData.Scene scene, ViewerObject source) { }
    }
}
