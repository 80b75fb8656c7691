/*
 * Holds optional display settings aimed at one planning view type; every setting is nullable, so
 * null marks it as not set rather than off.
 */
using static DentalBaseDotNet.VoxelationObject;

namespace DentalHelperLib {
	/// <summary>
	/// Collection of ImplantPlanningViewSettings.
	/// </summary>
	public class ImplantPlanningViewSettingsCollection {

		/// <summary>
		/// The only non-nullable field; left unassigned, it holds the enum's zero value.
		/// </summary>
		public ImplantPlanningViewType TargetImplantPlanningViewType;

		public bool? ShowViewIntersectionMarkersSecondary;

		public VisualizationMode? VisualizationMode;

		public bool? ShowCutTexture;

		public bool? ShowIndicatorFrame;

		public bool? ApplyCutPlane;

		public bool? InvertCutPlane;

		public bool? DrawImplantDirections;

		public bool? ActivateOrientationPreview;

		public bool? ShowGrid;

		public bool? HideAllIndicatorFrames;

		public bool? OpenSpaceRuler;

		public bool? ShowInvasivePartAs3DSurface;

		public bool? AutomaticPanoramicCurveDetection;

		public bool? Flip;

	}
}
