using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using DentalBaseDotNet;

namespace ConstructionInfoFileXML
{
	 /**
	 * <summary>
	 * Describes attachment information for a remachined part.<br/>
	 * Only one object should be stored in this data structure for one attachment layout type.<br/>
	 * I.e., if available, one with position free stored versus many with position bound to tooth number.
	 * </summary>
	 * */
	[Serializable]
	public class SurroundingAttachment
	{
		/// <summary>
		/// PartType of the remachinable part, which could have this attachment used.
		/// </summary>
		public string PartType;
		/// <summary>
		/// PartTypeForDisplay of the remachinable part, which could have this attachment used.
		/// </summary>
		public string PartTypeForDisplay;
		/// <summary>
		/// PartName of the remachinable part, which could have this attachment used.
		/// </summary>
		public string PartName;
		/// <summary>
		/// Attachment placement information and link to the components of the remaining
		/// construction file where it has to get aligned to.
		/// </summary>
		public MergedAttachment AttachmentInfo;
		/// <summary>
		/// Tooth number if any for this construction file
		/// </summary>
		public List<int> ToothNumbers;
	}
}
