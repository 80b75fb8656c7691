// Stand-in for the host program's DentalConfig.ImplantPlanningData; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ImplantPlanningData
    {
        /// <summary>A DICOM dataset of the prosthesis of one jaw (dual-scan planning): its scan and the series chosen from it.</summary>
        public class ProsthesisDICOMInfo
        {
            public DentalData.DicomScan DicomScan { get; set; }

            public DentalBaseDotNet.DicomSeries SelectedDicomSeries { get; set; }
        }

        public bool HasProsthesisDICOMInfoForStaticJaw => ProsthesisDICOMInfoForStaticJaw != null;

        public bool HasProsthesisDICOMInfoForMovingJaw => ProsthesisDICOMInfoForMovingJaw != null;

        public ProsthesisDICOMInfo ProsthesisDICOMInfoForStaticJaw { get; set; }

        public ProsthesisDICOMInfo ProsthesisDICOMInfoForMovingJaw { get; set; }
    }
}
