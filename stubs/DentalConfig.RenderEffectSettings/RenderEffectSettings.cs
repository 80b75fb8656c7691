// Stand-in for the host program's DentalConfig.RenderEffectSettings.RenderEffectSettings; it declares what DentalHelperLib uses of it.
namespace DentalConfig.RenderEffectSettings
{
    public class RenderEffectSettings
    {
        // Written and read as XML.
        public RenderEffectSettings() { }
        public RenderEffectSettings(string renderEffectName) { RenderEffectName = renderEffectName; }
        public string RenderEffectName { get; set; }
        public System.Collections.Generic.List<DentalConfig.DoubleParameter> DoubleParameters { get; set; } = new System.Collections.Generic.List<DentalConfig.DoubleParameter>();
        public System.Collections.Generic.List<DentalConfig.IntParameter> IntParameters { get; set; } = new System.Collections.Generic.List<DentalConfig.IntParameter>();
        public System.Collections.Generic.List<DentalConfig.ColorParameter> ColorParameters { get; set; } = new System.Collections.Generic.List<DentalConfig.ColorParameter>();
        public System.Collections.Generic.List<DentalConfig.TextParameter> TextParameters { get; set; } = new System.Collections.Generic.List<DentalConfig.TextParameter>();
        public System.Collections.Generic.List<DentalConfig.Vec3Parameter> Vec3Parameters { get; set; } = new System.Collections.Generic.List<DentalConfig.Vec3Parameter>();
        public System.Collections.Generic.List<DentalConfig.Vec4Parameter> Vec4Parameters { get; set; } = new System.Collections.Generic.List<DentalConfig.Vec4Parameter>();
        public System.Collections.Generic.List<DentalConfig.ColorListParameter> ColorListParameters { get; set; } = new System.Collections.Generic.List<DentalConfig.ColorListParameter>();
        public System.Collections.Generic.List<DentalConfig.DoubleListParameter> DoubleListParameters { get; set; } = new System.Collections.Generic.List<DentalConfig.DoubleListParameter>();
        public void RemoveInternalParameters() { }
        public static RenderEffectSettings Load(string fileName)
        {
            if (!System.IO.File.Exists(fileName))
                return null;
            using (var stream = System.IO.File.OpenRead(fileName))
                return (RenderEffectSettings)new System.Xml.Serialization.XmlSerializer(typeof(RenderEffectSettings)).Deserialize(stream);
        }
        public static void Save(RenderEffectSettings settings, string fileName)
        {
            using (var stream = System.IO.File.Create(fileName))
                new System.Xml.Serialization.XmlSerializer(typeof(RenderEffectSettings)).Serialize(stream, settings);
        }
    }
}
