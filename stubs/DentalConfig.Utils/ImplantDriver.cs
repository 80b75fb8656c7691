// Stand-in for the host program's DentalConfig.Utils.ImplantDriver; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class ImplantDriver : DentalData.SurgicalGuide.ISurgicalKitComponent
    {
        public System.Drawing.Color? ReferenceColor { get; set; }

        public bool ReferenceColorSpecified { get; set; }

        public System.Drawing.Color? ReferenceColor2 { get; set; }

        public bool ReferenceColor2Specified { get; set; }

        public string ImplantDriverLengthName { get; set; }
    }
}
