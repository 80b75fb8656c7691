using DentalData;
using DentalData.ImplantPlanning;
using DentalBaseDotNet;

namespace DentalHelperLib
{

    /// <summary>
    /// Helper class for implant planning from items that need to be loading/validating/fixing when building a Scene object
    /// </summary>
    public static class ImplantPlanningSceneLoadHelper
    {
        // This runs once, before the first member of the class is used.
        static ImplantPlanningSceneLoadHelper()
        {
            System.Diagnostics.Trace.WriteLine("ImplantPlanningSceneLoadHelper.StaticConstructor has been run.");
        }


        /// <summary>
        /// Performs extra consistency checks and repairs when all data in the given scene has been loaded.
        /// </summary>
        public static string AdjustImplantPlanningConsistency(DentalData.Jaw jaw, DentalData.Scene scene)
        {
            string result = "";
            // Repairs run only in implant planning mode; otherwise the result stays empty, which
            // callers read as no errors.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                result += AdjustConsistencyForBuildAfter6284(jaw, scene);
            }

            return result;
        }




        /// <summary>
        /// Performs consistency checks for new Planning Implant parts after Build 6284
        /// </summary>
        /// <returns>Returns an empty string or an error string</returns>
        private static string AdjustConsistencyForBuildAfter6284(DentalData.Jaw jaw, DentalData.Scene scene)
        {
            // A missing jaw or scene is reported as text rather than thrown, so the caller always
            // gets a string back.
            if (jaw == null || scene == null)
            {
                return "No valid jaw or scene objects";
            }

            string result = "";
            foreach (Tooth tooth in jaw.Teeth)
            {
                PlanningImplant planningImplant = tooth[ToothPartType.PlanningImplant] as PlanningImplant;
                if (planningImplant != null)
                {
                    // Rebuilding only happens when one of the two objects is missing, so loaded
                    // geometry is left untouched.
                    if (planningImplant.SafetyDistanceObject == null || planningImplant.CollisionHullObject_InternalForCollisionDetection == null)
                    {
                        ImplantPlanningHelper.UpdateCollisionHullAndSafetyDistanceObject(planningImplant, planningImplant.CollisionHullObject_InternalForCollisionDetection, planningImplant.SafetyDistanceObject);
                        // Checked again after the update, because the rebuild can leave either
                        // object null; each failing tooth adds its own line to the report.
                        if (planningImplant.SafetyDistanceObject == null || planningImplant.CollisionHullObject_InternalForCollisionDetection == null)
                        {
                            result += "From 6284: Failed to create collision hull or safety distance object for tooth " + tooth.ToothNumber + " (FDI).\n";
                        }
                    }
                }

                if (planningImplant != null)
                {
                    // Runs for every planning implant, whether or not geometry was rebuilt, so old
                    // attached parts always end up in the current list.
                    planningImplant.AdoptDeprecatedAttachedPartsAndClearOldList();
                }
                // Assumes the jaw's direction map has an entry for every planning implant; a
                // missing key makes the indexer throw.
                if (planningImplant != null && !planningImplant.IsAttachedViewerObject(jaw.ImplantPlanningData.ImplantDirectionObjects[planningImplant]))
                {
                    // Detaching first keeps the direction object from being attached twice before
                    // it is reattached through the planning-implant path.
                    planningImplant.DeattachViewerObject(jaw.ImplantPlanningData.ImplantDirectionObjects[planningImplant]);
                    planningImplant.AttachViewerObjectToPlanningImplant(jaw.ImplantPlanningData.ImplantDirectionObjects[planningImplant]);
                }
                
            }

            return result;
        }


    }
}
