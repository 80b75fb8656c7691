/*
 * Holds the scans gathered for DICOM registration, their secondary scans and an optional jaw side.
 * It applies visibility, opacity and bounding-box operations across those scans. Visibility and
 * the bounding box cover only Scans, while opacity covers only SecondaryScans.
 */
using DentalBaseDotNet;
using DentalData;
using System.Collections.Generic;

namespace DentalHelperLib
{
	public class RegisterDicomProcessorRegistrationObject
	{
		public List<ToothPart> Scans;
		public List<ViewerObject> SecondaryScans;
		public bool? IsUpperJaw;

		public RegisterDicomProcessorRegistrationObject()
		{
			this.Scans = new List<ToothPart>();
			this.SecondaryScans = new List<ViewerObject>();
			this.IsUpperJaw = null;
		}

		public void SetVisibility(bool visible)
		{
			foreach (ViewerObject item in this.Scans)
			{
				item.Visible = visible;
			}
		}

		public void SetSecondaryOpacity(float opacity)
		{
			foreach (ViewerObject item in this.SecondaryScans)
			{
				item.Opacity = opacity;
			}
		}

		public OBox3 ComputeOrientedBoundingBox()
		{
			// With no scans, a default box is returned without any extension.
			if (Scans.Count == 0)
			{
				return new OBox3();
			}

			OBox3 bbox = new OBox3();

			foreach (ViewerObject obj in Scans)
			{
				bbox.ExtendBy(obj.BoundingBoxO, false);
			}

			return bbox;
		}
	}
}
