/*
 * Plain data holders for XML serialization: a generic three-value record, DICOM source details and
 * a density threshold record. Each optional member has a matching bool property with the member's
 * name plus "Specified". XmlSerializer reads that property to decide whether to write the member,
 * so unset values are left out of the XML. Unset is marked by null for strings and nullable
 * floats, by NaN for floats and doubles, and by an empty list for the ID collections.
 */
using System;
using System.Collections.Generic;

namespace ImplantPlanningInfoFile
{
	#region XML

	[Serializable]
	public class KeyValueTripleXML<K, V1, V2>
	{
		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to create instances while
		/// reading.
		/// </summary>
		public KeyValueTripleXML() { }

		public KeyValueTripleXML(K tooth, V1 implantType, V2 removedImplantType)
		{
			this.Tooth = tooth;
			this.ToothImplantType = implantType;
			this.RemovedImplantType = removedImplantType;
		}

		public K Tooth { set; get; }

		public V1 ToothImplantType { set; get; }

		public V2 RemovedImplantType { set; get; }
	}

	[System.Serializable]
	public class DicomInfo
	{
		/// <summary>
		/// XmlIgnore keeps the flag itself out of the XML; the serializer still reads it to decide
		/// whether to write PathToDicomSlices.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool PathToDicomSlicesSpecified { get { return PathToDicomSlices != null; } }

		/// <summary>
		/// An empty list counts as unset, so no PatientIDs element is written for it.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool PatientIDSpecified { get { return PatientIDs.Count > 0; } }

		[System.Xml.Serialization.XmlIgnore]
		public bool SeriesInstanceUIDSpecified { get { return SeriesInstanceUIDs.Count > 0; } }

		[System.Xml.Serialization.XmlIgnore]
		public bool StudyInstanceUIDSpecified { get { return StudyInstanceUIDs.Count > 0; } }

		[System.Xml.Serialization.XmlIgnore]
		public bool SOPInstanceUIDSpecified { get { return SOPInstanceUIDs.Count > 0; } }

		/// <summary>
		/// IsNaN is needed because NaN never compares equal to itself, so a test like
		/// ReferenceValueTissue != float.NaN would always be true.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool ReferenceValueTissueSpecified { get { return !float.IsNaN(ReferenceValueTissue); } }

		[System.Xml.Serialization.XmlIgnore]
		public bool ReferenceValueBoneSpecified { get { return !float.IsNaN(ReferenceValueBone); } }

		[System.Xml.Serialization.XmlIgnore]
		public bool ReferenceValueToothSpecified { get { return !float.IsNaN(ReferenceValueTooth); } }

		[System.Xml.Serialization.XmlIgnore]
		public bool DicomHashValueSpecified { get { return DicomHashValue != null; } }

		[System.Xml.Serialization.XmlIgnore]
		public bool DensityThresholdSpecified { get { return !float.IsNaN(DensityThreshold); } }

		[System.Xml.Serialization.XmlIgnore]
		public bool DensityThresholdToleranceSpecified { get { return !double.IsNaN(DensityThresholdTolerance); } }

		public string PathToDicomSlices;
		public string DicomHashValue;
		/// <summary>
		/// The ID lists start empty rather than null, so the Specified checks can read Count on a
		/// freshly built instance.
		/// </summary>
		public List<string> PatientIDs = new List<string>();
		public List<string> SeriesInstanceUIDs = new List<string>();
		public List<string> StudyInstanceUIDs = new List<string>();
		public List<string> SOPInstanceUIDs = new List<string>();
		/// <summary>
		/// NaN marks "no value" because 0 could be a real reference value; for example, an instance
		/// whose ReferenceValueBone was never assigned gives ReferenceValueBoneSpecified == false.
		/// </summary>
		public float ReferenceValueTissue = float.NaN;
		public float ReferenceValueBone = float.NaN;
		public float ReferenceValueTooth = float.NaN;
		public float DensityThreshold = float.NaN;
		public double DensityThresholdTolerance = double.NaN;
	}

	[System.Serializable]
	[welnodor.GenerateXmlSerializerIncludeAttribute]
	public class ImplantPlanningDensityThresholdObject
	{
		[System.Xml.Serialization.XmlIgnore]
		public bool DicomDataHashSpecified { get { return DicomDataHash != null; } }

		[System.Xml.Serialization.XmlIgnore]
		public bool ThresholdReferenceValueSpecified { get { return ThresholdReferenceValue != null; } }

		[System.Xml.Serialization.XmlIgnore]
		public bool ThresholdToleranceValueSpecified { get { return ThresholdToleranceValue != null; } }

		public string DicomDataHash;
		/// <summary>
		/// A nullable float uses null as "not set", so its Specified property is a plain null test
		/// instead of a NaN check.
		/// </summary>
		public float? ThresholdReferenceValue = null;
		public float? ThresholdToleranceValue = null;
	}

	#endregion
}
