// Stand-in for the host program's DentalData.ModelBuilderSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ModelBuilderSettings
    {
        public class Cut { }
        public class MeshAttachmentGroup { }
        public class ModelImplantBoundaries
        {
            public System.Collections.Generic.List<DentalBaseDotNet.Vec3> Top { get; set; }
            public System.Collections.Generic.List<DentalBaseDotNet.Vec3> Bottom { get; set; }
            public System.Collections.Generic.List<DentalBaseDotNet.Vec3> Retention { get; set; }
        }
        public class ModelTypeInfo
        {
            public string Keyword { get; set; }
        }
        public ModelTypeInfo ModelType { get; set; }
        public double? ModelHeight { get; set; }
        /// <summary>
        /// In this stub GetModelHeight only hands back ModelHeight, which stays null until a caller
        /// sets it.
        /// </summary>
        public double? GetModelHeight() { return ModelHeight; }
        public System.Collections.Generic.List<DentalBaseDotNet.Vec3> pin_attachments { get; set; }
        public System.Collections.Generic.List<MeshAttachmentGroup> MeshAttachmentGroups { get; set; }
        public System.Collections.Generic.List<Cut> lower_jaw_cuts { get; set; }
        public System.Collections.Generic.List<Cut> upper_jaw_cuts { get; set; }
        public DentalBaseDotNet.Matrix4? PostAlignmentTransform { get; set; }
    }
}
