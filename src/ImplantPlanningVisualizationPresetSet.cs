/*
 * Builds the lists of visualization presets offered as main window preset buttons, one list per
 * processor context, each as a new List on every read. Most lists are fixed.
 * DefaultMainWindowPresetButtonsSet4 also checks the application setting for starting in
 * inspection mode; when it is set, the property swaps in a list led by a user-defined or default
 * inspection-mode preset. The lists whose names end in 4 each hold four presets.
 */
using System.Collections.Generic;


namespace DentalHelperLib
{
    public class ImplantPlanningVisualizationPresetSet
    {
        #region Preset Buttons

        /// <summary>
        /// Without inspection mode the buttons are DefaultPreset, StandardCAD,
        /// DirectionalViewsDefault and the positioning preset. With it, StandardCAD is dropped and
        /// the inspection preset takes the first slot, pushing DefaultPreset to second, so the
        /// count stays four.
        /// </summary>
        public static List<ImplantPlanningVisualizationPreset> DefaultMainWindowPresetButtonsSet4
        {
            get
            {
                var lst = new List<ImplantPlanningVisualizationPreset>
            {
                ImplantPlanningVisualizationPreset.DefaultPreset,
                ImplantPlanningVisualizationPreset.StandardCAD,
                ImplantPlanningVisualizationPreset.DirectionalViewsDefault,
                ImplantPlanningVisualizationPreset.ImplantPositioningProcessorDefaultPositioningPreset
            };
                // The setting is read on every get, so a change shows up in the next list built.
                if(DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode)
                {
                    var firstPreset = ImplantPlanningVisualizationPreset.InspectionModeDefaultPreset;
                    // Looks up a user-defined inspection-mode preset under the jaw ridge
                    // definition processor key. A null result keeps InspectionModeDefaultPreset as
                    // the first button.
                    var userPreset = ImplantPlanningHelper.GetUserDefinedVisualizationPresetForInspectionMode("DentalProcessors.JawRidgeDefinitionProcessor");
                    if(userPreset != null)
                    {
                        firstPreset = userPreset;
                    }
                    lst = new List<ImplantPlanningVisualizationPreset>
                {
                    firstPreset,
                    ImplantPlanningVisualizationPreset.DefaultPreset,
                    ImplantPlanningVisualizationPreset.DirectionalViewsDefault,
                    ImplantPlanningVisualizationPreset.ImplantPositioningProcessorDefaultPositioningPreset
                };
                }
                return lst;
            }
        }      
        /// <summary>
        /// A fixed list: the mandibular canal default, followed by presets focused on the
        /// panoramic, axial and main views.
        /// </summary>
        public static List<ImplantPlanningVisualizationPreset> MainWindowsPresetButtonsSetForMandibularCanalDefinitioProcessor4
        {
            get
            {
                return new List<ImplantPlanningVisualizationPreset>
            {
                ImplantPlanningVisualizationPreset.MandibularCanalDefinitionProcessorDefaultPreset,
                ImplantPlanningVisualizationPreset.MandibularCanalDefinitionProcessorFocusedOnPanoramic,
                ImplantPlanningVisualizationPreset.MandibularCanalDefinitionProcessorFocusedOnAxial,
                ImplantPlanningVisualizationPreset.MandibularCanalDefinitionProcessorFocusedOnMain
            };
            }
        }        
        /// <summary>
        /// Four register-DICOM presets, starting with the one focused on the main viewer.
        /// </summary>
        public static List<ImplantPlanningVisualizationPreset> MainWindowsPresetButtonsSetForRegisterDicomProcessor4
        {
            get
            {
                return new List<ImplantPlanningVisualizationPreset>
            {
                ImplantPlanningVisualizationPreset.RegisterDicomProcessorFocusedOnMainViewerPreset,
                ImplantPlanningVisualizationPreset.RegisterDicomProcessorFocusedOnSplinecutPreset,
                ImplantPlanningVisualizationPreset.RegisterDicomProcessorPanoramaBelowFocusedOnSplinecutPreset,
                ImplantPlanningVisualizationPreset.RegisterDicomProcessorFocusedOnSplinecutImplantDependingPreset
            };
            }
        }      
        /// <summary>
        /// Only two buttons here: the reminder preset and StandardCAD.
        /// </summary>
        public static List<ImplantPlanningVisualizationPreset> MainWindowsPresetButtonsSetForRemindToLoadDicomDataProcessor
        {
            get
            {
                return new List<ImplantPlanningVisualizationPreset>
            {
                ImplantPlanningVisualizationPreset.RemindToLoadDicomDataProcessorPreset,
                ImplantPlanningVisualizationPreset.StandardCAD
            };
            }
        }        
        /// <summary>
        /// The jaw ridge definition default comes first, then three focus variants.
        /// </summary>
        public static List<ImplantPlanningVisualizationPreset> MainWindowsPresetButtonsSetForJawRidgeDefinitionProcessor4
        {
            get
            {
                return new List<ImplantPlanningVisualizationPreset>
            {
                ImplantPlanningVisualizationPreset.JawRidgeDefinitionProcessorVisualizationDefaultPreset,
                ImplantPlanningVisualizationPreset.JawRidgeDefinitionProcessorFocusedWithCurveCutAndTangent,
                ImplantPlanningVisualizationPreset.JawRidgeDefinitionProcessorFocusedWithCoronalAndSagittal,
                ImplantPlanningVisualizationPreset.JawRidgeDefinitionProcessorPanoramaBelowWithCurveCutAndTangent
            };
            }
        }        
        #endregion       
    }

}
