// Stand-in for the host program's DentalBaseDotNet.DicomInfo; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    [System.Serializable]
    public class DicomInfo : System.IDisposable
    {
        public DicomInfo() { }
        public DicomInfo(string rootDirectory, System.Collections.Generic.List<string> filenames) { RootDirectory = rootDirectory; Filenames = filenames; }
        public string RootDirectory { get; set; }
        public System.Collections.Generic.List<string> Filenames { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<DicomPatient> Patients { get; set; } = new System.Collections.Generic.List<DicomPatient>();
        // Reading DICOM headers is engine work: plain stand-in, nothing is read.
        public bool ReadInfo() { return false; }
        public DicomSeries FindSeriesByUID(string uid)
        {
            foreach (var p in Patients) foreach (var st in p.Studies) foreach (var se in st.Series) if (se.UID == uid) return se;
            return null;
        }
        public void Dispose() { }
    }
}
