// Stand-in for the host program's DentalData.ApplicationSettingsProviderCAD; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationSettingsProviderCAD
    {
        public string WebViewExportDir { get; set; }

        public bool ToolbarShowDefaultViewsZoomsToFullScene { get; set; }

        public double DefaultViewAngle1 { get; set; }

        public double DefaultViewAngle2 { get; set; }

        public double DefaultViewAngle3 { get; set; }

        public double DefaultViewAngle4 { get; set; }

        public double DefaultViewAngle5 { get; set; }

        public double DefaultViewAngle6 { get; set; }

        public bool WebViewMeshSimplificationEnabled { get; set; }

        public double WebViewMeshSimplificationFirstQuality { get; set; }

        public double WebViewMeshSimplificationFirstEdgeLength { get; set; }

        public double WebViewMeshSimplificationSecondQuality { get; set; }

        public double WebViewMeshSimplificationSecondEdgeLength { get; set; }

        public double WebViewMeshSimplificationSecondEdgeLengthColorTexture2D { get; set; }

        public string LanguageId { get; set; }

        public bool WebViewExportTruSmile { get; set; }

        public bool WebViewExportScreenshots { get; set; }

        public int WebViewDicomImageExportImageCountPerImplant { get; set; }

        public double WebViewDicomImageExportSpaceAroundImplant { get; set; }

        public double WebViewDicomImageExportImageResolutionFactor { get; set; }

        public bool PDFSaveKeepWindowTopMost { get; set; }

        public string VendorProductName { get; set; }

        public string VendorProductVersion { get; set; }

        public bool UseLetterFormatInsteadOfA4 { get; set; }
    }
}
