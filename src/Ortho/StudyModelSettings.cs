/*
 * Holds the plate settings for the upper and lower study model plate.
 */
namespace DentalHelperLib.Ortho
{
	public class StudyModelSettings
	{
		public StudyModelPlateSettings UpperPlateSettings { get; set; }
		public StudyModelPlateSettings LowerPlateSettings { get; set; }
	}
}
