// Stand-in for the host program's DentalData.ModelBuilderSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ModelBuilderSettings
    {
        public class Cut { }
        public class MeshAttachmentGroup { }
        public class ModelImplantBoundaries { }
    }
}
