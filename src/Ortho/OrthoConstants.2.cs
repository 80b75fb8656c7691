using System;

using DentalConfig;

namespace DentalHelperLib.Ortho
{
	/// <summary>
	/// Shared string keys for the ortho 2D dialog markers and axes; changing a value breaks lookups
	/// by the old key wherever it was stored.
	/// </summary>
	public class OrthoConstants
	{
		#region Konstanten für Motivauswahldialog ortho

		//characteristics
		public const String UpperLeftMolarMarkerPosition = "UpperLeftMolarMarkerPosition";  //X-Mark in 2D dialog ortho
		public const String UpperRightMolarMarkerPosition = "UpperRightMolarMarkerPosition"; //X-Mark in 2D dialog ortho
		/// <summary>
		/// Unlike the two molar keys, this value omits the "MarkerPosition" suffix of its constant
		/// name.
		/// </summary>
		public const String MesialAreaBetweenFirstIncisorsMarkerPosition = "MesialAreaBetweenFirstIncisors"; //red-yellow Mark in 2D dialog ortho

		//temporary
		public const String ToothOcclusalAxis = "OrthoSegmentedToothOcclusalAxis"; //green Axis in 2D dialog ortho
		public const String ToothCenterOfGravity = "OrthoSegmentedToothCenterOfGravity"; //red Axis in 2D dialog ortho

		#endregion
	}
}
