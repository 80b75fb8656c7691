// Stand-in for the host program's DentalData.SurgicalGuideDesignInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SurgicalGuideDesignInformation
    {
        public ToothPart PartUsedForGuideDesign { get; set; }

        public bool DefineGingivaContactSurface { get; set; }

        public bool SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration { get; set; }

        public string ChecksumAtFirstSelectionAsBaseMesh { get; set; }
    }
}
