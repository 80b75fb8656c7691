using System.Collections.Generic;
using System.Media;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalData.ImplantPlanning;
using DicomImplant;
using static DentalBaseDotNet.Utils;
using static DentalBaseDotNet.VoxelationObject;
using static DicomImplant.SingleImplant;
namespace DentalHelperLib
{
    /// <summary>
    /// Interaktionslogik für ImplantPlanningView.xaml
    /// </summary>
    public partial class ImplantPlanningView : UserControl
    {
        /// <summary>
        /// This is static and read once, when the type is initialised. Later changes to the
        /// settings default are not picked up here, and assigning this field affects every view at
        /// once.
        /// </summary>
        public static bool SyncImpantCrossViews = ApplicationSettingsProviderImplantPlanning.Instance.SynchronizeImplantCrossViewsDefault;
        public enum SolidCriticalMode { RedBlue, Orange }

        /// <summary>
        /// <para>Note that the provided mouse event handlers raising the events below do not handle the corresponding mouse event.</para>
        /// <para>Each handler raising <see cref="OnDicomVisualizationModeChangeEventHandler"/> is executed after the handling caused by this object.</para>
        /// </summary>
        public delegate void OnDicomVisualizationModeChangeEventHandler(ImplantPlanningView ipv, VoxelationObject.VisualizationMode mode);

        public delegate void OnSideScrollingDoneEventHandler(ImplantPlanningView sender, Vec3 oldCenter);

        /// <param name="movementIntensity"><para>
        /// Positive movement means in direction of <see cref="Vec3.UnitX"/>.
        /// </para><para>
        /// This may count the number of intermediate states since the secondary center was last sent.
        /// </para></param>
        public delegate void OnSecondaryCenterMovedEventHandler(ImplantPlanningView sender, double movementIntensity);

        public enum MouseWheelMode { MoveCutRectangle, ChangeCutTextureHeight }

        /// <summary>
        /// Not all available options may be selectable depending on the view's current visualization mode.
        /// </summary>
        public enum ProjectionOption { NoProjection, ProjectOntoMiddlePlaneOfDicomBlock, ProjectOntoCuttexturePlane, ChooseDependingOnDicomVisualizationMode }
        enum Direction { UpOrLeft, DownOrRight, UpRight, UpLeft, DownRight, DownLeft }

        /// <summary>
        /// Only these four modes count as panoramic cut views; their primary-viewer variants are
        /// not in this list.
        /// </summary>
        static List<VisualizationMode> PanoramicCutViewVisualizationModes = new List<VisualizationMode>()
            {
                VisualizationMode.OortCutView,
                VisualizationMode.OortCutViewTranslucent,
                VisualizationMode.CuttextureView,
                VisualizationMode.CuttextureViewTranslucent
            };
        /// <summary>
        /// Keys are exactly the four modes of PanoramicCutViewVisualizationModes. If a mode is
        /// added to one collection but not the other, the indexer throws KeyNotFoundException for
        /// it, so keep both in step.
        /// </summary>
        static Dictionary<VisualizationMode, VisualizationMode> PrimaryViewerPanoramicEquivalents = new Dictionary<VisualizationMode, VisualizationMode>()
        {
            { VisualizationMode.OortCutView, VisualizationMode.OortCutViewPrimaryViewer },
            { VisualizationMode.CuttextureView, VisualizationMode.CuttextureViewPrimaryViewer },
            { VisualizationMode.OortCutViewTranslucent, VisualizationMode.OortCutViewTranslucentPrimaryViewer},
            { VisualizationMode.CuttextureViewTranslucent, VisualizationMode.CuttextureViewTranslucentPrimaryViewer }
        };
        /// <summary>
        /// Shared by all instances and off until something sets it.
        /// </summary>
        static bool _synchronizeSplineDependentViews = false;
    }
}
