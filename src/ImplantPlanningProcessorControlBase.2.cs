using System;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalData.ImplantPlanning;
using DentalData.ModelBasedPlanning;
using DentalData.Processor;
using DentalData.ToothPartConstruction;
using DentalHelperLib;

namespace DentalHelperLib
{
    /// <summary>
    /// Base for implant planning step controls: PrepareControlAction saves view visibility, tooth
    /// transparency, the display preset and the panorama marker, and
    /// ShutDownImplantProcessorControl restores them.
    /// </summary>
    public abstract class ImplantPlanningProcessorControlBase : IProcessorControl
    {
        private bool _updateRecoveryPresetIsAllowed = true;

        /// <summary>
        /// Panorama secondary intersection marker flag captured at start so shutdown can put it
        /// back.
        /// </summary>
        private bool _panoramaShowViewIntersectionMarkerSecondary;
        protected bool InWizardModeAtProcessorStart;

        protected Jaw Jaw => GetJaw();

        protected Scene Scene => GetScene();

        protected DicomScan DicomObject => (Processor as ImplantPlanningProcessorBase)?.DicomObject;

        protected InspectionModeState CurrentInspectionModeState
        {
            // Without an ImplantPlanningProcessorBase, reads as NotInspecting and writes are
            // ignored.
            get => (Processor as ImplantPlanningProcessorBase)?.CurrentInspectionModeState ?? InspectionModeState.NotInspecting;
            set
            {
                if (Processor is ImplantPlanningProcessorBase processorBase)
                    processorBase.CurrentInspectionModeState = value;
            }
        }

        protected bool UpdateRecoveryPresetIsAllowed
        {
            // Always false inside a wizard, whatever was set, so the wizard's preset never
            // overwrites the recovery preset.
            get => !IsInsideWizard && _updateRecoveryPresetIsAllowed;
            set => _updateRecoveryPresetIsAllowed = value;
        }



        public override void PrepareControlAction()
        {
            // With no processor, jaw, scene or applicable teeth nothing is saved; this throws only
            // under a debugger, otherwise it returns silently.
            if (Processor == null || Jaw == null || Processor.ApplicableTeeth.Count == 0 || Scene == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    throw new Exception("PrepareControlAction called but essential preconditions not fulfilled.");
                else
                    return;
            }

            // Captured before base.PrepareControlAction so the value is the one in effect before
            // this step changes anything.
            ImplantPlanningView panoramaView = ImplantPlanningHelper.OpenedImplantPlanningViews.FirstOrDefault(v => v.ImplantPlanningViewType == ImplantPlanningViewType.Panorama);
            if (panoramaView != null)
                _panoramaShowViewIntersectionMarkerSecondary = panoramaView.ShowViewIntersectionMarkerSecondary;

            // Records the wizard state as of step start, since IsInsideWizard may differ by
            // shutdown.
            InWizardModeAtProcessorStart = IsInsideWizard;

            base.PrepareControlAction();

            if (IsInsideWizard == true)
            {
                // Inside a wizard, pins and implants start deselected, and each is redrawn so its
                // look matches the cleared flag.
                ImplantPlanningHelper.AnchorPins.ForEach(pin =>
                {
                    pin.IsCurrentlySelected = false;
                    pin.UpdateVisualization();
                });

                ImplantPlanningHelper.PlanningImplants.ForEach(pimp =>
                {
                    pimp.IsSelected = false;
                    pimp.UpdateVisualization();
                });
            }

            // minimize DicomViewer if no precisely registered planning information was imported and nothing is being inspected
            if (!(Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration ?? false) &&
                CurrentInspectionModeState == InspectionModeState.NotInspecting)
            {
                // A null IsProjectFileLoaded counts as not loaded, so the viewer stays as it is.
                if (ImplantPlanningHelper.Jaw.IsProjectFileLoaded ?? false)
                {
                    (System.Windows.Application.Current.MainWindow as IDentalCADWindow).MinimizeDicomViewer();
                }
            }

            // save tooth transparency values and mouse collider flags
            SaveTransparencyAndMouseColliderFlag(true);
            
            // save visibility flags of the main views
            SaveVisibilityFlags(true);

            // save visualization preset which is used currently for later recovery
            if (UpdateRecoveryPresetIsAllowed) ImplantPlanningHelper.RecoveryPreset = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset;

            // define top view desired, e.g. to see imput CBCT data if applicable
            if (Processor is ImplantPlanningProcessorBase)
            {
                // Fills in the planning jaw only when none is assigned yet, before the processor
                // prepares its action.
                if (ApplicationSettings.ImplantPlanningMode && Jaw.ImplantPlanningData != null && Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.NotAssigned)
                    ImplantPlanningHelper.GetJawThatWasUsedForPlanning(Jaw);

                (Processor as ImplantPlanningProcessorBase).PrepareAction();

                // Zoom follows PrepareAction so the scene frames the CBCT volume the processor set
                // up.
                if (DicomObject != null)
                    Scene.ZoomToBox(DicomObject.BoundingBoxO);
            }
        }

        public override bool Accept()
        {
            // If the processor refuses to drop output data it critically affects, Accept stops
            // here and the base is never called.
            if (Processor is ImplantPlanningProcessorBase processorBase && processorBase.DeleteImplantPlanningOutputDataIfProcessorInfluencesItCritically() == false) return false;

            if (ApplicationSettingsProviderImplantPlanning.Instance.SaveImplantPlanningViewUserArrangement && !ImplantPlanningHelper.DisallowOpeningOfSecondaryViews)
            {
                // Controls without an ImplantPlanningProcessorBase always save the arrangement;
                // typed ones save it only when they ask for the whole step.
                if (!(Processor is ImplantPlanningProcessorBase) || (Processor as ImplantPlanningProcessorBase).SaveUserViewArrangementForWholeStep)
                    ImplantPlanningHelper.ImplantPlanningViewUserArrangements.AddArrangementForProcessor(Processor.ToString(), ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset);
            }

            return base.Accept();
        }

        protected virtual void ShutDownImplantProcessorControl()
        {
            // Same guard as on start, minus the applicable-teeth check, so shutdown still restores
            // after teeth were removed.
            if (Processor == null || Jaw == null || Scene == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    throw new Exception("ShutDownImplantProcessorControl called but essential preconditions not fulfilled.");
                else
                    return;
            }

            // Restores run in reverse of the saves made in PrepareControlAction.
            RestoreVisibilityFlags(true);


            RestoreTransparencyAndMouseColliderFlag(true);


            //when a new preset was loaded with the project (is stored in Jaw.ImplantPlanningData.Backup.Settings), this must be taken 
            //over to the ImplantPlanningHelper otherwise the preset defined ad hoc in the wizard would be taken to the client
            //implant planning wizard changes (especially jaw properties) can be saved by clients via Accept(), only in adapt in wizard mode a restore can occur
            if (!IsInsideWizard)
                ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = ImplantPlanningHelper.RecoveryPreset;

            // Runs after the preset is restored, so the processor shuts down against the restored
            // display state.
            if (Processor is ImplantPlanningProcessorBase)
            {
                (Processor as ImplantPlanningProcessorBase).ShutDownImplantProcessor();
            }

            // this is a special case when closing the last import views of a processor without "populting in group"
            // in such a case, the "last selected" position should be restored in the panorama view
            if (CurrentInspectionModeState != InspectionModeState.InspectingLastSelectedCrossView)
            {
                // When the last selected cross view is being inspected, the marker is left as is.
                ImplantPlanningView panoramaView = ImplantPlanningHelper.OpenedImplantPlanningViews.FirstOrDefault(v => v.ImplantPlanningViewType == ImplantPlanningViewType.Panorama);
                if (panoramaView != null)
                    panoramaView.ShowViewIntersectionMarkerSecondary = _panoramaShowViewIntersectionMarkerSecondary;
            }
        }
    }
}
