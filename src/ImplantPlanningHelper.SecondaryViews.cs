namespace DentalHelperLib
{
    /// <summary>
    /// The secondary view that shows the mesh data of one part (the helping view).
    /// </summary>
    public static partial class ImplantPlanningHelper
    {
        private static class HelpingViewState
        {
            internal static SecondarySceneViewControl HelpingView;
        }

        /// <summary>
        /// Set by whoever opens the helping view; null while it is closed.
        /// </summary>
        public static SecondarySceneViewControl HelpingViewControlWithMeshData
        {
            get { return HelpingViewState.HelpingView; }
            set { HelpingViewState.HelpingView = value; }
        }

        public static SecondarySceneViewControl GetHelpingViewControlWithMeshData()
        {
            return HelpingViewControlWithMeshData;
        }
    }
}
