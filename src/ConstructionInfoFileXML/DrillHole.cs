using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using DentalBaseDotNet;

namespace ConstructionInfoFileXML
{
	/**
	 * <summary>
	 * One drill hole for a tooth inside the current construction file, which were all constructed in parallel to each other
	 * </summary>
	 * */
	[Serializable]
	public class DrillHole
	{
		/// "N"
		public int? ToothNumber;

		/// "Axis"
		public Vec3 Axis = Vec3.Zero;

		/// "Center"
		public Vec3 Center = Vec3.NaN;

		/// "CenterOfTop"
		public Vec3 CenterOfTop = Vec3.NaN;

		/// "CenterOfBottom"
		public Vec3 CenterOfBottom = Vec3.NaN;

		/// "Radius"
		public double Radius = double.NaN;

		/// "Type"
		public string HoleType;

		/// <summary>
		/// Written only when non-empty; a null and an empty list both leave the element out.
		/// </summary>
		public List<Vec3> CurveBottom;
		[XmlIgnore]
		public bool CurveBottomSpecified => null != CurveBottom && CurveBottom.Count > 0;

		public List<Vec3> CurveTop;
		[XmlIgnore]
		public bool CurveTopSpecified => null != CurveTop && CurveTop.Count > 0;
	}
}
