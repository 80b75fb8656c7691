// Stand-in for the host program's DentalBaseDotNet.PanoramaMapMesh; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class PanoramaMapMesh
    {
        // Engine work (mapping a mesh into the panorama): nothing here.
        public static void UpdateTransformedMesh(DentalData.DicomScan dicom, ViewerObject target, DentalData.ToothPart source, bool flag1, bool flag2) { }
    }
}
