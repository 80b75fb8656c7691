// Stand-in for the host program's DentalData.ImplantPlanning.ImplantLibraryEntry; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
namespace DentalData.ImplantPlanning
{
    public class ImplantLibraryEntry : IImplantLibraryEntry
    {
        public string DisplayInformation { get; set; }
        public DentalBaseDotNet.Vec3 AxisAsymmetric { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }
        public bool CacheVerified { get; set; }
        public string FullDirectoryName { get; set; }
        public List<string> ImplantConnectionIDs { get; set; }
        public string ImplantForImplantPlanningFilename { get; set; }
        public string ImplantID { get; set; }
        public string Keyword { get; set; }
        public ImplantLibraryType LibraryType { get; set; }
        public DentalBaseDotNet.Matrix4 MatrixToSecondaryConnection { get; set; }
        public List<ImplantTypeConfig> TypeConfig { get; } = new List<ImplantTypeConfig>();
        public void Add(ImplantTypeConfig typeConfig) { TypeConfig.Add(typeConfig); }
        public List<IImplantLibraryEntry> TypeEntries => TypeConfig.ConvertAll(t => (IImplantLibraryEntry)t);
        public bool IsOrContainsEntryWithRequiredParts(ToothPartType type) { return false; }
        public LibraryInfoSignature RequiredInfoSignature { get; set; }
        public string LegalInformation { get; set; }
        // Kept in an object field so that loading this type needs no WPF assembly (tests run under Mono).
        private object _supplierIconSource;
        public System.Windows.Media.Imaging.BitmapSource SupplierIconSource { get { return (System.Windows.Media.Imaging.BitmapSource)_supplierIconSource; } set { _supplierIconSource = value; } }
    }
}
