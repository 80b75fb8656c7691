/*
 * Saves a viewer object to file in a mesh format, transformed.
 */
using DentalBaseDotNet;

namespace DentalHelperLib.Service;

public interface ISaveViewerObjectService
{
    RetVal SaveToFile(ViewerObject vo, MeshFileFormat fmt, string fileName, Matrix4 transformationMatrix);

}
