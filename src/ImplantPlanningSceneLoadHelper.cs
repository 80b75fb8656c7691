/*
 * Repairs the implant planning data of a loaded jaw and returns text describing what could not be
 * repaired. The repair runs only in implant planning mode. It walks every tooth that has a
 * planning implant, rebuilds missing collision hull or safety distance objects, adopts deprecated
 * attached parts, and reattaches the implant's direction object. An empty result means no problem
 * was recorded.
 */
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;
using System.Diagnostics;
namespace DentalHelperLib
{
	public static class ImplantPlanningSceneLoadHelper
	{

		/// <summary>
		/// Initialize class.
		/// </summary>
		static ImplantPlanningSceneLoadHelper()
		{
			Trace.WriteLine("ImplantPlanningSceneLoadHelper.StaticConstructor has been run.");
		}


		/// <summary>
		/// Returns an empty string when planning mode is off; otherwise it returns the text from
		/// the repair pass.
		/// </summary>
		public static string AdjustImplantPlanningConsistency(Jaw jaw, Scene scene)
		{
			string problemDescription = "";

			if (Config.ApplicationSettings.ImplantPlanningMode)
			{
				problemDescription += AdjustConsistencyForBuildAfter6284(jaw, scene);
			}

			return problemDescription;
		}
		#region AdjustConsistencyForBuildAfter6284
		private static string AdjustConsistencyForBuildAfter6284(Jaw jaw, Scene scene)
		{
			// A null jaw or scene yields this message instead of a repair, so callers receive it
			// as a problem description.
			if (jaw == null || scene == null)
				return "No valid jaw or scene objects";

			string problemDescription = "";

			foreach (Tooth tooth in jaw.Teeth)
			{
                PlanningImplant implant = tooth[ToothPartType.PlanningImplant] as PlanningImplant;

                #region From 6284
                //from 6284
                if (implant != null)
                {
                    // A rebuild is tried only when either object is missing, and success is judged
                    // by checking both objects again after the call.
                    if (implant.SafetyDistanceObject == null ||
                        implant.CollisionHullObject_InternalForCollisionDetection == null)
                    {
                        //try create a new one
                        ImplantPlanningHelper.UpdateCollisionHullAndSafetyDistanceObject(implant, implant.CollisionHullObject_InternalForCollisionDetection, implant.SafetyDistanceObject);
                        if (implant.SafetyDistanceObject == null ||
                            implant.CollisionHullObject_InternalForCollisionDetection == null)
                        {
                            problemDescription += $"From 6284: Failed to create collision hull or safety distance object for tooth {tooth.ToothNumber} (FDI).\n";
                        }
                    }
                }
                #endregion


                // This runs for each implant whether or not the hull repair above succeeded.
                if(implant!=null)
                implant.AdoptDeprecatedAttachedPartsAndClearOldList();

                #region From 6284 - Make sure that the implant direction objects are attached to the implants

                if (implant != null)
                {
                    // The direction object stored for this implant in the jaw's planning data is
                    // reattached only when the implant does not already report it as attached.
                    if (!implant.IsAttachedViewerObject(jaw.ImplantPlanningData.ImplantDirectionObjects[implant]))
                    {
                        implant.DeattachViewerObject(jaw.ImplantPlanningData.ImplantDirectionObjects[implant]); //make sure it is not attached to other items.
                        implant.AttachViewerObjectToPlanningImplant(jaw.ImplantPlanningData.ImplantDirectionObjects[implant]);
                    }
                }

                #endregion
            }



			// Holds one newline-terminated line per tooth whose rebuild failed, in tooth order.
			return problemDescription;
		}
        #endregion

    }
}
