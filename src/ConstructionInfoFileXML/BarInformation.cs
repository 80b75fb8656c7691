/*
 * Holds bar design input for one construction file: two optional flags and the list of bar slices,
 * written as BarSlices/BarSlice elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using DentalBaseDotNet;
using DentalConfig;

namespace ConstructionInfoFileXML
{
	[Serializable]
	public class BarInformation
	{
		/// "ForceInsertionPlaneToOcclusalPlane"
		public bool? ForceInsertionPlaneToOcclusalPlane;

		/// "IgnoreGingiva"
		public bool? IgnoreGingiva;

		[XmlArray("BarSlices")]
		[XmlArrayItem("BarSlice")]
		public List<BarSliceInformation> BarSlices;
	}
}
