/*
 * XML record of a chosen DICOM series: source machine, series UID, patient name, parent folder,
 * and file paths relative to that folder.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Alphaleonis.Win32.Filesystem;
using DentalBaseDotNet;
using welnodor;

namespace DicomInfoFileXML
{
	[Serializable]
	[GenerateXmlSerializerInclude]
	public partial class DicomInfo
	{
		public string MachineName;
		public string DicomSelectedSeriesUID;
		public string DicomSelectedSeriesPatientName;
		/// <summary>
		/// Always ends with a directory separator; for a zip it is the zip's directory.
		/// </summary>
		public string DicomSelectedParentFolder;

		/// <summary>
		/// For a zip, holds only the zip file name.
		/// </summary>
		[XmlArrayItem("DicomRelativeFilePath")]
		public List<string> DicomSelectedSeriesSliceImagesRelativePaths = new List<string>();

		[XmlArrayItem("DicomRelativeFilePath")]
		public List<string> DicomFullDataRelativePaths = new List<string>();
	}
}
