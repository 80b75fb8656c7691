namespace DentalHelperLib
{
    /// <summary>
    /// Used to exclude a toolbar window from being switched into invisible state for control-execution.
    /// </summary>
    public interface DentalToolWindowAllowHiddenWindowExecutionInterface
    {
        /// <summary>
        /// Read by code that hides tool windows while a control executes; the value decides whether
        /// this window is hidden.
        /// </summary>
        bool DentalToolWindowHideDuringExecution { get; }
    }

    /// <summary>
    /// Interface to describe controls, that shthe header-part of a groupbox shows a tooltip.
    /// To allow or disallow the tool tip
    /// </summary>
    public interface IHeaderToolTip
    {
        /// <summary>
        /// The content of the tooltip
        /// </summary>
        object HeaderToolTip { get; set; }
        /// <summary>
        /// enable or disable the tooltip after it was set
        /// </summary>
        bool HeaderToolTipEnabled { get; set; }
    }

    /// <summary>
    /// Classes or controls that can manager accepted or rejected status.
    /// The processor flow controls how to handle this logically.
    /// </summary>
    public interface IAcceptedOrRejected
    {
        /// <summary>
        /// the processor should go to the next stage or finalize the prepared data
        /// </summary>
        bool IsAccepted { get; }

        /// <summary>
        /// operation canceled, clear up stuff and remove temporary data
        /// </summary>
        bool IsRejected { get; }
    }

    /// <summary>
    /// Passes the control whose mode changed together with the mode now active.
    /// </summary>
    public delegate void DistanceToAntagonistsModeChangedEventHandler(IDistanceToAntagonists currentlyActiveControl, 
        DentalData.IDistanceToAntagonistVisualizationMode currentMode); 




    /// <summary>
    /// A part or the mark had changed, so the processor should update 
    /// measamenet and things that depend on the changed parts
    /// </summary>
    public interface IOnPartAddedOrRemoved
    {
        /// <summary>
        /// Action object, part added event
        /// </summary>
        System.Action<object, DentalBaseDotNet.ViewerObject> OnPartAdded { get; set; }

        /// <summary>
        /// Action object, part removed event
        /// </summary>
        System.Action<object, DentalBaseDotNet.ViewerObject> OnPartRemoved { get; set; }

        /// <summary>
        /// Part or merkert got removed. Used by ruler to remove all markets with this part
        /// </summary>
        /// <param name="vo">  Part or marker that got removed</param>
        /// <returns></returns>
        bool RemovePart(DentalBaseDotNet.ViewerObject vo);

    }

    /// <summary>
    /// Makes the NextStepOption available to the 
    /// </summary>
    public interface INextStepOption
    {
        NextStepOption NextStep {  get; set; }

        void UpdateInfoText();
    }

    /// <summary>
    /// Contract for hosts that draw markers into Viewer; MarkerDrawingHelper is settable, so the
    /// helper can be replaced from outside.
    /// </summary>
    public interface IMarkerDrawingHelper
    {
        DentalData.Scene Viewer { get; }

        MarkerDrawingHelper MarkerDrawingHelper { get; set; }

        DentalData.ToothPartTypeCollection ApplicablePartTypes { get; }

        void AddTextArrowTypes();

        void PointWasDrawn();

        void FixPoints();
    }
    /// <summary>
    /// Mirrors objects of the main scene into SceneSecondary; most members take the primary object
    /// and work on its secondary counterpart.
    /// </summary>
    public interface IMeasurableSecondarySceneView
    {
        /// <summary>
        /// Raised when ruler markers in the secondary scene need recomputing.
        /// </summary>
        event System.EventHandler SpaceRulerMarkerUpdateNeeded;
        bool DoNotAddArrowOrTextMarkers { get; }
        bool SpaceRulerAllSupport { get; }
        bool SpaceRulerFullSupport { get; }
        DentalData.Scene SceneSecondary { get; }

        /// <summary>
        /// Maps a point from primary-scene to secondary-scene coordinates.
        /// </summary>
        DentalBaseDotNet.Vec3 GetSecondaryCoordinate(DentalBaseDotNet.Vec3 primaryCoordinate);

        void PostMarkerUpdate(System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> markers);

        /// <summary>
        /// GetPrimary and GetSecondary map paired objects in opposite directions.
        /// </summary>
        DentalBaseDotNet.ViewerObject GetPrimary(DentalBaseDotNet.ViewerObject secondary);

        DentalBaseDotNet.ViewerObject GetSecondary(DentalBaseDotNet.ViewerObject primary);

        /// <summary>
        /// Takes the primary object; the returned object belongs to SceneSecondary.
        /// </summary>
        DentalBaseDotNet.ViewerObject AddObject(DentalBaseDotNet.ViewerObject primaryViewerObject);

        /// <summary>
        /// Keyed by the primary object, not by its secondary copy.
        /// </summary>
        void RemoveObject(DentalBaseDotNet.ViewerObject primaryViewerObject);

        /// <summary>
        /// Both flags default to false, so material and visual properties are refreshed only when
        /// asked.
        /// </summary>
        DentalBaseDotNet.ViewerObject UpdateObject(DentalBaseDotNet.ViewerObject primary, bool updateRenderMaterial = false, bool refreshVisualProperties = false);

        /// <summary>
        /// Turns part info picked in the secondary scene into the main-scene equivalent.
        /// </summary>
        DentalBaseDotNet.ObjectPartInfo ConvertObjectPartInfoFromSecondaryScene(DentalBaseDotNet.ObjectPartInfo opiSecondary);

    }

    /// <summary>
    /// Need to delete existing implant-supporting templates in inspection mode
    /// </summary>
    public interface IDeleteReconstructionsForImplantPlanning
    {
        /// <summary>
        /// Delete surgical guides if the planning mode changes inside the processor powered implant module
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="tptToBeDeleted"></param>
        /// <param name="deleteForThisJaw"></param>
        void DeleteExistingSurgicalGuidePartsFromExternal(DentalData.Jaw jaw, DentalData.ToothPartTypeCollection tptToBeDeleted, DentalData.JawType deleteForThisJaw = DentalData.JawType.U | DentalData.JawType.L);

        /// <summary>
        /// All data from the DICOM inspection scene (outlines, teeth, mandible, etc.
        /// If another instant planning or DICOM scene needs to be opened, all old data of these modes must go away
        /// </summary>
        /// <param name="scene"></param>
        void DeleteExistingDICOMRelatedPartsInInspectionModeFromExternal(DentalData.Jaw jaw, DentalData.Scene scene);
    }
}
