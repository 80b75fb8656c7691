using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using DentalBaseDotNet;

namespace ConstructionInfoFileXML
{
	/**
    * <summary>
    * Description, which attachment profile shape has been used.
    * </summary>
    * */
	[Serializable]
	public class MergedAttachmentProfileDescriptor
	{
		/// "Rot"
		public bool Rotational = false;

		/// "ExtType"
		public string ExternalTypeDescriptor = null;

		/// "Type"
		public string Type = null;

		/// "ClassType"
		public string ClassType = null;

		/// "Name"
		public string Name = null;

		/// "StdType"
		public string StandardType = null;

		/// "Plugin"
		public string PluginName = null;

		/// <summary>
		/// XmlSerializer writes Extrusion only when this returns true, so NaN marks "not set" and
		/// leaves the element out of the file.
		/// </summary>
		[XmlIgnore]
		public bool ExtrusionSpecified => !double.IsNaN(Extrusion);

		/// "Ext"
		public double Extrusion = Double.NaN;

		/// <summary>
		/// Same NaN convention as Extrusion: Length is omitted unless it holds a real number.
		/// </summary>
		[XmlIgnore]
		public bool LengthSpecified => !double.IsNaN(Length);

		/// "Len"
		public double Length = Double.NaN;

		/**
		 * <summary>
		 * Parameters
		 * (inside the parameters tags a list of MergedAttachmentProfileParameter)
		 * </summary>
		 **/
		[XmlArray("Parameters")]
		[XmlArrayItem("Param")]
		public List<MergedAttachmentProfileParameter> Parameters = new List<MergedAttachmentProfileParameter>();
		/// <summary>
		/// An empty Parameters list is left out of the file entirely instead of writing an empty
		/// Parameters element.
		/// </summary>
		[XmlIgnore]
		public bool ParametersSpecified => null != Parameters && Parameters.Count > 0;

		/// <summary>
		/// The along-curve flags below reuse this check, so none of them is written unless at least
		/// one curve point exists.
		/// </summary>
		[XmlIgnore]
		public bool AlongCurveSpecified => null != AlongCurve && AlongCurve.Count > 0;

		/// <summary>
		/// List of along-curve points, which should be mapped for each attachment instance
		/// </summary>
		public List<Vec3> AlongCurve = new List<Vec3>();
	
		/// "AlongCurveCircular"
		[XmlIgnore]
		public bool AlongCurveCircularSpecified => AlongCurveSpecified;

		/// <summary>
		/// Should along-curve be circular
		/// </summary>
		public bool AlongCurveCircular = false;

		/// "AlongCurveUpsideDown"
		[XmlIgnore]
		public bool AlongCurveUpsideDownSpecified => AlongCurveSpecified;

		/// <summary>
		/// Should along-curve be upside-down
		/// </summary>
		public bool AlongCurveUpsideDown = false;

		/// "AlongCurveMakePlanar"
		[XmlIgnore]
		public bool AlongCurveMakePlanarSpecified => AlongCurveSpecified;

		/// <summary>
		/// Should along-curve be planar
		/// </summary>
		public bool AlongCurveMakePlanar = false;

		/// <summary>
		/// Needs both a curve and a real number; a height without any curve points is never
		/// written.
		/// </summary>
		[XmlIgnore]
		public bool AlongCurveHeightAboveSpecified => AlongCurveSpecified && !double.IsNaN(AlongCurveHeightAbove);

		/// <summary>
		/// Along-curve height above
		/// </summary>
		public double AlongCurveHeightAbove = double.NaN;
	}
}
