/*
 * Base control for implant planning processors that saves view and selection state before a
 * processor runs and restores it afterwards. PrepareControlAction checks its preconditions,
 * records the panorama view's secondary intersection marker flag and whether a wizard is active,
 * saves visibility, transparency and mouse-collider flags, applies defaults, and then hands over
 * to the processor's own PrepareAction. AcceptAsync may store the user's view arrangement before
 * accepting. The synchronous Accept, Reject and ReattachExistingProcessor overrides throw, so
 * callers must use the async variants. ShutDownImplantProcessorControl undoes the preparation: it
 * restores the saved flags, reapplies the recovery preset outside wizards and puts back the
 * panorama marker flag.
 */
using System.Linq;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalData.ImplantPlanning;
using DentalServices;
using System;
using System.Threading.Tasks;

namespace DentalHelperLib {
  public abstract class ImplantPlanningProcessorControlBase : IProcessorControl {
    /// <summary>
    /// Starts true. It only matters outside a wizard, because the property getter also requires
    /// IsInsideWizard to be false.
    /// </summary>
    private bool _updateRecoveryPresetIsAllowed = true;
    /// <summary>
    /// Set only if a panorama view is open during preparation. Otherwise it keeps its earlier value
    /// (false on a new instance), and shutdown writes that value to any panorama view open at that
    /// time.
    /// </summary>
    private bool _panoramaShowViewIntersectionMarkerSecondary;

    protected bool InWizardModeAtProcessorStart;

    protected Jaw Jaw => GetJaw();
    protected Scene Scene => GetScene();
    /// <summary>
    /// Null whenever the processor is not an ImplantPlanningProcessorBase.
    /// </summary>
    protected DicomScan DicomObject =>
      (Processor as ImplantPlanningProcessorBase)?.DicomObject;

    /// <summary>
    /// For other processor types this reads as Off, and assignments are silently dropped.
    /// </summary>
    protected InspectionModeState CurrentInspectionModeState {
      get => (Processor as ImplantPlanningProcessorBase)?.CurrentInspectionModeState ??
        InspectionModeState.Off;
      set {
        if (Processor is ImplantPlanningProcessorBase processor) {
          processor.CurrentInspectionModeState = value;
        }
      }
    }

    protected bool UpdateRecoveryPresetIsAllowed {
      get => !IsInsideWizard && _updateRecoveryPresetIsAllowed;
      set => _updateRecoveryPresetIsAllowed = value;
    }

    public override void PrepareControlAction() {
      // When a debugger is attached, a missing precondition throws so it is noticed. In normal
      // runs the method returns early, and no flags or presets are saved for the later shutdown to
      // restore.
      if (Processor == null || Jaw == null || Processor.ApplicableTeeth.Count == 0 || Scene == null) {
        if (System.Diagnostics.Debugger.IsAttached) {
          throw new Exception("PrepareControlAction called but essential preconditions not fulfilled.");
        }
        return;
      }

      var panoramaView = ImplantPlanningHelper.OpenedImplantPlanningViews.FirstOrDefault(v => v.ImplantPlanningViewType == ImplantPlanningViewType.Panorama);
      if (panoramaView != null) {
        _panoramaShowViewIntersectionMarkerSecondary = panoramaView.ShowViewIntersectionMarkerSecondary;
      }

      // Recorded before the base preparation runs, so it reflects the wizard state at processor
      // start.
      InWizardModeAtProcessorStart = IsInsideWizard;

      base.PrepareControlAction();

      // Inside a wizard, every anchor pin and planning implant is deselected and redrawn, so no
      // earlier selection carries into the wizard step.
      if (IsInsideWizard) {
        ImplantPlanningHelper.AnchorPins.ForEach(pin => {
          pin.IsCurrentlySelected = false;
          pin.UpdateVisualization();
        });
        ImplantPlanningHelper.PlanningImplants.ForEach(pimp => {
          pimp.IsSelected = false;
          pimp.UpdateVisualization();
        });
      }

      // A null value for either flag counts as false. The DICOM viewer is minimized only when
      // there is no precisely registered imported planning, inspection mode is Off, and a project
      // file is loaded.
      if (!(Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration ?? false) && CurrentInspectionModeState == InspectionModeState.Off) {
        if (ImplantPlanningHelper.Jaw.IsProjectFileLoaded ?? false) {
          (System.Windows.Application.Current.MainWindow as IDentalCADWindow).MinimizeDicomViewer();
        }
      }
      // Saving must come before the defaults are applied; otherwise the restore in
      // ShutDownImplantProcessorControl would bring back the defaults instead of the user's state.
      SaveTransparencyAndMouseColliderFlag(true);
      SaveVisibilityFlags(true);
      ApplyDefaultVisibilitiesOpacitiesAndMouseColliderStates();
      // This preset is the one ShutDownImplantProcessorControl reapplies when leaving outside a
      // wizard.
      if (UpdateRecoveryPresetIsAllowed) {
        ImplantPlanningHelper.RecoveryPreset = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset;
      }

      if (Processor is ImplantPlanningProcessorBase) {
        if (ApplicationSettings.ImplantPlanningMode && Jaw.ImplantPlanningData != null && Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.None) {
          ImplantPlanningHelper.GetJawThatWasUsedForPlanning(Jaw);
        }
        (Processor as ImplantPlanningProcessorBase).PrepareAction();
        // The view is zoomed to the scan's bounding box only when a DICOM scan is available.
        if (DicomObject != null) {
          Scene.ZoomToBox(DicomObject.BoundingBoxO);
        }
      }

      // necessary because of fast covered implant texturing having its own modal message screen after processor is accepted /rejected
      Processor.AsyncSettings.ShowBusyControlWhileRunning = false;
    }

    public override async Task<bool> AcceptAsync() {
      await Task.CompletedTask;
      // If the processor declines to clear output data it would critically affect, accepting stops
      // here with false and the base accept never runs.
      if (Processor is ImplantPlanningProcessorBase && !(Processor as ImplantPlanningProcessorBase).DeleteImplantPlanningOutputDataIfProcessorInfluencesItCritically()) {
        return false;
      }

      if (ApplicationSettingsProviderImplantPlanning.Instance.SaveImplantPlanningViewUserArrangement
        && !ImplantPlanningHelper.DisallowOpeningOfSecondaryViews) {
        // The arrangement is stored under Processor.ToString() together with the current preset.
        // Processors that are not ImplantPlanningProcessorBase always qualify here.
        if (!(Processor is ImplantPlanningProcessorBase) || (Processor as ImplantPlanningProcessorBase).SaveUserViewArrangementForWholeStep) {
          ImplantPlanningHelper.ImplantPlanningViewUserArrangements.AddArrangementForProcessor(Processor.ToString(), ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset);
        }
      }

      return base.Accept();

    }

    [Obsolete("ImplantPlanningProcessorControlBase::Accept is obsolete, please use ImplantPlanningProcessorControlBase::AcceptAsync instead.")]
    public override bool Accept() {
      throw new NotImplementedException("ImplantPlanningProcessorControlBase::Accept is obsolete, please use ImplantPlanningProcessorControlBase::AcceptAsync instead.");
    }

    public override async Task<bool> RejectAsync() {
      await Task.CompletedTask;
      return base.Reject();
    }

    [Obsolete("ImplantPlanningProcessorControlBase::Reject is obsolete, please use ImplantPlanningProcessorControlBase::RejectAsync instead.")]
    public override bool Reject() {
      throw new NotImplementedException("ImplantPlanningProcessorControlBase::Reject is obsolete, please use ImplantPlanningProcessorControlBase::RejectAsync instead.");
    }
    /// <summary>
    /// The busy control is switched off before reattaching, for the same reason as in
    /// PrepareControlAction.
    /// </summary>
    public override async Task ReattachExistingProcessorAsync(IProcessor processor) {
      await Task.CompletedTask;
      // necessary because of fast covered implant texturing having its own modal message screen after processor is accepted /rejected
      processor.AsyncSettings.ShowBusyControlWhileRunning = false;
      base.ReattachExistingProcessor(processor);
    }

    [Obsolete("ImplantPlanningProcessorControlBase::ReattachExistingProcessorAsync is obsolete, please use ImplantPlanningProcessorControlBase::ReattachExistingProcessorAsync instead.")]
    public override void ReattachExistingProcessor(IProcessor processor) {
      throw new NotImplementedException("ImplantPlanningProcessorControlBase::ReattachExistingProcessorAsync is obsolete, please use ImplantPlanningProcessorControlBase::ReattachExistingProcessorAsync instead.");
    }

    protected virtual void ShutDownImplantProcessorControl() {
      // Unlike PrepareControlAction, this does not check ApplicableTeeth.
      if (Processor == null || Jaw == null || Scene == null) {
        if (System.Diagnostics.Debugger.IsAttached) {
          throw new Exception("ShutDownImplantProcessorControl called but essential preconditions not fulfilled.");
        }
        return;
      }

      // Restores happen in the reverse order of the saves made in PrepareControlAction.
      RestoreVisibilityFlags(true);
      RestoreTransparencyAndMouseColliderFlag(true);

      if (!IsInsideWizard) {
        // StandardCAD is the fallback only when inspection mode is Off. With inspection active, a
        // null recovery preset is assigned as the current preset.
        if (ImplantPlanningHelper.RecoveryPreset == null && CurrentInspectionModeState == InspectionModeState.Off) {
          ImplantPlanningHelper.RecoveryPreset = ImplantPlanningVisualizationPreset.StandardCAD;
        }
        ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = ImplantPlanningHelper.RecoveryPreset;
        // clear implant focus from grayed out implants when leaving the scope of reviewing a preselected report
        ImplantPlanningHelper.OpenedImplantPlanningViews.ForEach(ipv => ipv.UpdateImplantFocus(true, true));
      }

      if (Processor is ImplantPlanningProcessorBase) {
        (Processor as ImplantPlanningProcessorBase).ShutDownImplantProcessor();
      }

      // In Exclusive inspection mode the panorama marker flag is left as it is.
      if (CurrentInspectionModeState != InspectionModeState.Exclusive) {
        var panoramaView = ImplantPlanningHelper.OpenedImplantPlanningViews.FirstOrDefault(v => v.ImplantPlanningViewType == ImplantPlanningViewType.Panorama);
        if (panoramaView != null) {
          panoramaView.ShowViewIntersectionMarkerSecondary = _panoramaShowViewIntersectionMarkerSecondary;
        }
      }
    }
  }
}
