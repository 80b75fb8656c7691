using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using DentalBaseDotNet;

using DentalConfig;

namespace ConstructionInfoFileXML
{
	/**
	 * <summary>
	 * Attachment for which we only store the additional move from the intermediate defined coordinate system we use for CAM, later used by
	 * reconstruction.<br/>
	 * We do never change the structure, because these have been fitted by the technician.
	 * </summary>
	 * */
	[Serializable]
	public class MergedAttachment
	{
		/// "N"
		public int? Number;
		/// <summary>
		/// A null Number leaves out the "N" element; the other members of this class mark "not set"
		/// by NaN vectors.
		/// </summary>
		[XmlIgnore]
		public bool NumberSpecified => Number.HasValue;

		/// "XAxis"
		public Vec3 AxisX = Vec3.NaN;
		/// <summary>
		/// A NaN, infinite or zero axis is treated as unset and left out; a zero vector gives no
		/// direction.
		/// </summary>
		[XmlIgnore]
		public bool AxisXSpecified => !AxisX.isNaN_Or_Infinity && !AxisX.isZeroVector;

		/// "YAxis"
		public Vec3 AxisY = Vec3.NaN;
		[XmlIgnore]
		public bool AxisYSpecified => !AxisY.isNaN_Or_Infinity && !AxisY.isZeroVector;

		/// "ZAxis"
		public Vec3 AxisZ = Vec3.NaN;
		[XmlIgnore]
		public bool AxisZSpecified => !AxisZ.isNaN_Or_Infinity && !AxisZ.isZeroVector;

		/// "Center"
		public Vec3 Center = Vec3.NaN;
		/// <summary>
		/// Unlike the axes, a zero Center is still written, because the origin is a valid position.
		/// </summary>
		[XmlIgnore]
		public bool CenterSpecified => !Center.isNaN_Or_Infinity;

		/// "Zero"
		public Vec3 Zero = Vec3.NaN;
		[XmlIgnore]
		public bool ZeroSpecified => !Zero.isNaN_Or_Infinity;

		/// "SubtractFromTeeth"
		public bool Subtract = false;

		/// "FileName"
		public string Filename = "";
		
		/// "Profile"
		public MergedAttachmentProfileDescriptor ProfileDescriptor;
		[XmlIgnore]
		public bool ProfileDescriptorSpecified => null != ProfileDescriptor;

		/// "Filehash"
		public string FileHashSHA = "";

		[XmlIgnore]
		public bool AllowedToChangeAnythingSpecified => AllowedToChangeAnything.HasValue;

		/// "AllowedToChangeAnything"
		public bool? AllowedToChangeAnything;

		[XmlIgnore]
		public bool SignatureSpecified => null != Signature;

		/// "Signature"
		public string Signature;

		/// <summary>
		/// Written only when it differs from Center at single precision, so the file stays small
		/// when both coincide.
		/// </summary>
		[XmlIgnore]
		public bool CenterForAxisSizeSpecified => !_CenterForAxisSize.isNaN_Or_Infinity && !_CenterForAxisSize.isAlmostEqual_SinglePrecision(Center);
		/// "CenterForAxisSize"
		private Vec3 _CenterForAxisSize = Vec3.NaN;
		/// <summary>
		/// Reading falls back to Center whenever no distinct value is stored, so callers always get
		/// a position once Center is set.
		/// </summary>
		public Vec3 CenterForAxisSize
		{
			get
			{
				if (CenterForAxisSizeSpecified)
				{
					return _CenterForAxisSize;
				}
				return Center;
			}
			// Stored as given; whether it is written is decided by CenterForAxisSizeSpecified at
			// save time.
			set { _CenterForAxisSize = value; }
		}

		[XmlIgnore]
		public bool AxisSizeSpecified => !AxisSize.isNaN_Or_Infinity && !AxisSize.isZeroVector;
		/// "AxisSize"
		public Vec3 AxisSize = Vec3.NaN;

		[XmlIgnore]
		public bool AllowScalingSpecified => AllowScaling.HasValue;

		/// "AllowScaling"
		public int? AllowScaling;

		/**
		 * <summary>
		 * <para>A 4x4 Matrix which describes position rotation and scaling of an attachment object.</para>
		 * <para>This value is not optional, because, if an attachment object cannot be stored in a matrix form,
		 * it is probably a very old special attachment which need to be transformed to an currently available attachment style.</para>
		 * </summary>
		 * */
		public Matrix4 Matrix = Matrix4.Zero;
		/// <summary>
		/// The default Matrix4.Zero is never written, so a freshly constructed attachment saves
		/// without a Matrix element.
		/// </summary>
		[XmlIgnore]
		public bool MatrixSpecified => !Matrix.isNaN_Or_Infinity && !Matrix.isZero;

		/**
		 * <summary>
		 * Text loaded from the text descriptor of this attachment
		 * </summary>
		 * */
		public TextAttachmentDescriptor TextDescriptor;
		[XmlIgnore]
		public bool TextDescriptorSpecified => TextDescriptor != null;
	}

	/// <summary>
	/// Holds the text and per-letter boxes of a text attachment; MergedAttachment writes it only
	/// when it is not null.
	/// </summary>
	[Serializable]
	public class TextAttachmentDescriptor
	{
		/// <summary>
		/// Text written on the attachment
		/// </summary>
		public string Text;

		/// <summary>
		/// List of the bounding boxes of the different letters
		/// </summary>
		public List<OBox3CenterAndAxisRepresentation> CharacterBoundingBoxes;
	}
}
