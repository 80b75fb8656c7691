using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using DentalBaseDotNet;

namespace ConstructionInfoFileXML
{
	/**
	 * <summary>
	 * One drill configuration extracted from one hole object.
	 * </summary>
	 * */
	[Serializable]
	public class DrillInfo
	{
		/// "St"
		public Vec3 Start;

		/// "Ed"
		public Vec3 End;

		/// "Dm"
		public float Diameter;

		/// "Kw"
		public string Keyword;
		
		/// "Te"
		public List<int> Teeth;
	}
}
