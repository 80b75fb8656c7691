using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace DicomInfoFileXML
{
    public partial class DicomInfo
    {
        /// <summary>
        /// Identifier of the data set entry that holds the patient's head scan.
        /// </summary>
        public static readonly string DicomInfoXMLPatientHeadScanIdentifier = "PatientHeadScan";

        /// <summary>
        /// One entry per DICOM data set recorded in the file.
        /// </summary>
        public List<DicomDatasetInformation> DicomDatasets = new List<DicomDatasetInformation>();

        /// <summary>
        /// Reads a DICOM info file; null when it cannot be read.
        /// </summary>
        public static Task<DicomInfo> Load(string fullPathOfDicomInfoFile)
        {
            return Task.Run(() =>
            {
                try
                {
                    XmlSerializer xmlSerializer = DentalConfig.ConfigBase.GetXmlSerializer(typeof(DicomInfo));
                    using (var stream = System.IO.File.OpenRead(fullPathOfDicomInfoFile))
                    {
                        return (DicomInfo)xmlSerializer.Deserialize(stream);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// What the DICOM info file records of one DICOM data set.
        /// </summary>
        [Serializable]
        public class DicomDatasetInformation
        {
            public string DicomDatasetIdentifier;
            public string DicomSelectedSeriesUID;
            public string DicomSelectedSeriesPatientName;
            public string DicomSelectedParentFolder;

            [XmlArrayItem("DicomRelativeFilePath")]
            public List<string> DicomSelectedSeriesSliceImagesRelativePaths = new List<string>();

            [XmlArrayItem("DicomRelativeFilePath")]
            public List<string> DicomFullDataRelativePaths = new List<string>();
        }
    }
}
