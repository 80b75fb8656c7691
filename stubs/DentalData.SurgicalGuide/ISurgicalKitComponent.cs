// Stand-in for the host program's DentalData.SurgicalGuide.ISurgicalKitComponent; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public interface ISurgicalKitComponent
    {
        System.Drawing.Color? ReferenceColor { get; }

        bool ReferenceColorSpecified { get; }

        System.Drawing.Color? ReferenceColor2 { get; }

        bool ReferenceColor2Specified { get; }
    }
}
