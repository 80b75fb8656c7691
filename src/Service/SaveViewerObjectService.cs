using DentalBaseDotNet;

namespace DentalHelperLib.Service
{/// <summary>
 /// Implementation of <see cref="ISaveViewerObjectService"/> that performs the actual file-saving operations
 /// using the native DentalBaseDotNet <see cref="ViewerObject"/> implementation.
 ///
 /// This class wraps the native viewer object methods and exposes them through a service interface,
 /// allowing them to be used in a dependency-injection-friendly way. Unit tests may replace this service
 /// with a fake implementation without requiring the native DentalBase backend.
 /// </summary>
    public class SaveViewerObjectService : ISaveViewerObjectService
    {
        /// <summary>
        /// The matrix is passed on as given, and the native return value comes back unchanged.
        /// </summary>
        public RetVal SaveToFile(ViewerObject vo, MeshFileFormat fmt, string fileName, Matrix4 transformationMatrix)
        {
            return vo.SaveToFile(fmt, fileName, transformationMatrix);
        }
    }
}
