/*
 * Lists the possible results of checking whether implant planning controls may start: either
 * allowed, or one reason they may not.
 */
namespace DentalHelperLib
{
	public enum ImplantPlanningControlsAllowedToBeStartedResults
	{
		Allowed,
		NoDicomObjectFound,
		NoJawFound,
		JawPlaneUndefinedOrNoImplantPlanningData,
		JawRidgeNotDefined,
		DisallowedByFlag
	}
}
