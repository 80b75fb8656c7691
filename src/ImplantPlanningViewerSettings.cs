/*
 * Preset viewer visibility settings, one per processing step, plus an enum of implant size kinds.
 * Each preset is a static property whose getter builds a new instance on every read, so a caller
 * may change the returned object without affecting later reads. A preset sets only the flags it
 * names. Every other flag stays null, a third state apart from an explicit true or false.
 */
using DentalConfig;

namespace DentalHelperLib
{
	public class ViewerObjectVisibilities
	{
		public static ViewerObjectVisibilities BoneDensityReferenceDefinitionProcessorVisibilities
		{
			get
			{
				return new ViewerObjectVisibilities()
				{
					DicomObjectVisible = true
				};
			}
		}

		public static ViewerObjectVisibilities JawPlaneProcessorVisibilities
		{
			get
			{
				return new ViewerObjectVisibilities()
				{
					DicomObjectVisible = true
				};
			}
		}

		public static ViewerObjectVisibilities RegisterDicomProcessorVisibilities
		{
			get
			{
				// This is the only preset that sets DentalMarkupObjectsVisible, and it sets it to
				// an explicit false.
				return new ViewerObjectVisibilities()
				{
					DicomObjectVisible = true,
					DentalMarkupObjectsVisible = false
				};
			}
		}

		public static ViewerObjectVisibilities JawRidgeDefinitionProcessorVisibilities
		{
			get
			{
				return new ViewerObjectVisibilities()
				{
					DicomObjectVisible = true,
					PanoramicCurveVisible = true
				};
			}
		}

		public static ViewerObjectVisibilities MandibularCanalDefinitionProcessorVisibilities
		{
			get
			{
				// The curve is set explicitly to false here, whereas the jaw ridge preset sets it
				// to true and most other presets leave it null.
				return new ViewerObjectVisibilities()
				{
					DicomObjectVisible = true,
					PanoramicCurveVisible = false
				};
			}
		}

		public static ViewerObjectVisibilities DensityThresholdDefinitionProcessorVisibilities
		{
			get
			{
				return new ViewerObjectVisibilities()
				{
					DicomObjectVisible = true,
					PanoramicCurveVisible = false
				};
			}
		}

		public static ViewerObjectVisibilities ImplantPositioningProcessorVisibilities
		{
			get
			{
				return new ViewerObjectVisibilities()
				{
					DicomObjectVisible = true
				};
			}
		}

		public static ViewerObjectVisibilities ImplantPlanningInfoGenerationProcessorVisibilities
		{
			get
			{
				// This preset sets three flags, more than any other preset here.
				return new ViewerObjectVisibilities()
				{
					DicomObjectVisible = true,
					PanoramicCurveVisible = true,
					ImplantDirectionObjectsVisible = true
				};
			}
		}

		public static ViewerObjectVisibilities PlanningFinishedVisibilities
		{
			get
			{
				return new ViewerObjectVisibilities()
				{
					DicomObjectVisible = true
				};
			}
		}

		/// <summary>
		/// All flags default to null; only the object initializers in the presets above assign
		/// them.
		/// </summary>
		public bool? DicomObjectVisible = null;
		public bool? DicomRegistrationMeshVisible = null;
		public bool? PanoramicCurveVisible = null;
		public bool? ImplantTextObjectsVisible = null;
		public bool? AnchorPinTextObjectsVisible = null;
		public bool? ShowDicomInStippleAlpha = null;
		public bool? ImplantDirectionObjectsVisible = null;
		public bool? DentalMarkupObjectsVisible = null;
	}

	public enum ImplantExtentInformationType
	{
		ImplantDiameter,
		ImplantLength,
		ImplantDrillingChannelDiameter
	}
}
