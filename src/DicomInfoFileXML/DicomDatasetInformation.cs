using System;

namespace DicomInfoFileXML
{
    public partial class DicomInfo
    {
        /// <summary>
        /// What the DICOM info file records of one DICOM data set.
        /// </summary>
        [Serializable]
        public class DicomDatasetInformation
        {
        }
    }
}
