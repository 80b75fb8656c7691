/*
 * Decides whether the caller may continue after a save attempt. A saved scene, a save declined by
 * the user, an empty jaw or scene, or demo or view-only mode allow it, and any other result blocks
 * it.
 */
namespace DentalHelperLib
{
    public static class SaveSceneResultIsOkConverter
    {
        public static bool AllowContinue(this SaveSceneResult value)
        {
            switch (value)
            {
                case SaveSceneResult.SceneWasNotSavedBecauseUserDoesNotWantToSave:
                case SaveSceneResult.SceneWasSaved:
                case SaveSceneResult.SceneWasNotSavedBecauseCurrentJawOrSceneIsEmpty:
                case SaveSceneResult.CannotSaveDueToDemoOrViewOnlyMode:
                    return true;
                default:
                    break;
            }
            return false;
        }
        public static bool AllowContinue(this SaveSceneResult? value)
        {
            // A missing result counts as allowed.
            if (value == null)
            {
                return true;
            }
            return AllowContinue(value.Value);
        }
    }
}
