/*
 * Holds per-tooth movement values and groups them into named layers for reports. ToothDisplacement
 * carries rotation, angulation, inclination and the three translation values with a tooth number.
 * ToothDisplacementInfo binds one such value to a Tooth. ToothDisplacementInfoInLayer collects a
 * list of these under a layer name, which is either given directly or built from an intermediate
 * step's display name and timestamps.
 */
using System;
using System.Collections.Generic;
using DentalConfig;
using DentalData;

namespace DentalHelperLib.Ortho
{
	public struct ToothDisplacement
	{
		//
		// Zusammenfassung:
		//     The default value for this structure. Rotation=0/Inclination=0/Angulation=0/centralMovement=0/buccalMovement=0/
		//
		// Returns:
		//     The default value for this structure. Rotation=0/Inclination=0/Angulation=0/centralMovement=0/buccalMovement=0/
		public static readonly ToothDisplacement Default = default(ToothDisplacement);

		//
		// Zusammenfassung:
		//     Gets Rotation value.
		//
		// Returns:
		//     Rotation value
		public double Rotation { get; set; }

		//
		// Zusammenfassung:
		//     Gets Angulation value.
		//
		// Returns:
		//     Angulation value
		public double Angulation { get; set; }

		//
		// Zusammenfassung:
		//     Gets Inclination value.
		//
		// Returns:
		//     Inclination value
		public double Inclination { get; set; }

		//
		// Zusammenfassung:
		//     Gets central movement value.
		//
		// Returns:
		//     central movement value
		public double MesialMovement { get; set; }

		//
		// Zusammenfassung:
		//     Gets buccal movement value.
		//
		// Returns:
		//     buccal movement value
		public double BuccalMovement { get; set; }
		public double ExtrusionMovement { get; set; }


		public int ToothNumber { get; set; }

		/// <summary>
		/// A string, so it is null in Default rather than empty.
		/// </summary>
		public string ToothNumberForDisplay { get; set; }

	}

	public class ToothDisplacementInfoInLayer
	{
		public String LayerName { get; set; }
		public DateTime? CreationTime { get; set; }
		public DateTime? LastModifiedTime { get; set; }

		public String NameForDisplay { get; set; }

		public List<ToothDisplacementInfo> Infos { get; set; }

		/// <summary>
		/// Uses the name as given; NameForDisplay and both timestamps stay null.
		/// </summary>
		public ToothDisplacementInfoInLayer(String name, List<ToothDisplacementInfo> infos)
		{
			this.LayerName = name;
			this.Infos = infos;
		}

		/// <summary>
		/// Builds LayerName from the step's display name and its creation and modification times
		/// through a translated format string.
		/// </summary>
		public ToothDisplacementInfoInLayer(IntermediateStep step, List<ToothDisplacementInfo> infos)
		{
			this.NameForDisplay = step.NameForDisplay;
			this.Infos = infos;
			
			// A time at or below DateTime.MinValue counts as unset and stays null; a set time is
			// stored in local time.
			if (step.CreationTime.HasValue &&
				step.CreationTime.Value > DateTime.MinValue)
			{
				this.CreationTime = step.CreationTime.Value.ToLocalTime();
			}
			
			if (step.LastModifiedTime.HasValue &&
			    step.LastModifiedTime.Value > DateTime.MinValue)
			{
			    this.LastModifiedTime = step.LastModifiedTime.Value.ToLocalTime();
			    // A modification time equal to the creation time is dropped, so an untouched step
			    // reads as not modified.
			    if (this.LastModifiedTime == this.CreationTime)
			    {
			        this.LastModifiedTime = null;
			    }
			}

		    // Picks the not-modified text unless a modification time later than the creation time
		    // exists; for example, created 10:00 and modified 09:00 counts as not modified, while
		    // no creation time with a modification time counts as modified.
		    if (this.LastModifiedTime == null ||
		        this.LastModifiedTime <= DateTime.MinValue ||
		        (this.CreationTime ?? DateTime.MinValue) >= this.LastModifiedTime.Value)
		    {
				this.LayerName = ConfigBase.Translation.StringFormat( "OrthoToothReportLayerNameNotModified",
				                                                      this.NameForDisplay,
				                                                      this.CreationTime == null || this.CreationTime <= DateTime.MinValue
				                                                      ? "?"
				                                                      : this.CreationTime.Value.ToLocalTime().ToString(),
				                                                      this.LastModifiedTime == null || this.LastModifiedTime <= DateTime.MinValue
				                                                      ? "?"
				                                                      : this.LastModifiedTime.Value.ToLocalTime().ToString());
		    }
		    else
		    {
				this.LayerName = ConfigBase.Translation.StringFormat( "OrthoToothReportLayerName",
				                                                      this.NameForDisplay,
				                                                      this.CreationTime == null || this.CreationTime <= DateTime.MinValue
				                                                      ? "?"
				                                                      : this.CreationTime.Value.ToLocalTime().ToString(),
				                                                      this.LastModifiedTime == null || this.LastModifiedTime <= DateTime.MinValue
				                                                      ? "?"
				                                                      : this.LastModifiedTime.Value.ToLocalTime().ToString());
		    }
		}
	}

	public class ToothDisplacementInfo
	{
		/// <summary>
		/// Tooth is fixed at construction. Displacement is a struct, so a get returns a copy and
		/// changing one value means assigning a whole new ToothDisplacement.
		/// </summary>
		public Tooth Tooth { get; private set; }

		public ToothDisplacement Displacement { get; set; }

		public ToothDisplacementInfo(Tooth tooth, ToothDisplacement td)
		{
			this.Tooth = tooth;
			this.Displacement = td;
		}
	}
}
