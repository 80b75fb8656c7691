using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using DentalBaseDotNet;
using DentalConfig;

namespace ConstructionInfoFileXML
{
	/// <summary>
	/// One bar slice with its origin and named numeric values, kept as key/value pairs so plugins
	/// can add entries without schema changes.
	/// </summary>
	[Serializable]
	public class BarSliceInformation
	{
		/// "Origin"
		public Vec3 Origin = Vec3.NaN;

		/// <summary>
		/// Each pair is written as an AdvancedData element; a null list writes nothing.
		/// </summary>
		[XmlArrayItem("AdvancedData")]
		public List<KeyValuePairXML<string, double>> AdvancedDataset;

		[XmlArrayItem("SliceInfo")]
		public List<KeyValuePairXML<string, double>> SliceInfos;

		/// <summary>
		/// Information given by the user by an import option before the welnodor dental design software.
		/// Is uses by some different bar create plugins to allow saving additional user settings.
		/// </summary>
		public string ExternalInfo;

		/// <summary>
		/// Type information given by the user by an import option before the welnodor dental design software.
		/// Is uses by some different bar create plugins to allow saving additional user settings.
		/// </summary>
		public string ExternalType;
	}
}
