/*
 * XML form of one study model plate, with three edge and three angle values as short-named
 * elements and the rounding and e2Fixed flags as attributes.
 */
using System.Xml.Serialization;
using DentalData;

namespace DentalHelperLib.Ortho
{	
	public class StudyModelPlateSettings
	{
		[XmlElement("e1")]
		public float Edge1 { get; set; }
		
		[XmlElement("e2")]
		public float Edge2 { get; set; }
	
		[XmlElement("e3")]
		public float Edge3 { get; set; }
	
		
		[XmlElement("a1")]
		public float Angle1 { get; set; }
		
		[XmlElement("a2")]
		public float Angle2 { get; set; }
		
		
		[XmlElement("a3")]
		public float Angle3 { get; set; }
		
		[XmlAttribute]
		public bool IsRounded { get; set; }
	
		[XmlAttribute("e2Fixed")]
		public bool e2Fixed { get; set; }
	}
}
