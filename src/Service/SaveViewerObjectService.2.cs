/*
 * Passes a mesh save straight to the viewer object's own SaveToFile with the given format, file
 * name and matrix.
 */
namespace DentalHelperLib.Service
{
    public class SaveViewerObjectService: ISaveViewerObjectService
    {
        public DentalBaseDotNet.RetVal SaveToFile(DentalBaseDotNet.ViewerObject vo, DentalBaseDotNet.MeshFileFormat fmt, string fileName, DentalBaseDotNet.Matrix4 transformationMatrix)
        {
            return vo.SaveToFile(fmt, fileName, transformationMatrix);
        }
    }
}
