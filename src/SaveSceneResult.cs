namespace DentalHelperLib;

/// <summary>
/// Describes the reason why a scene was or was not saved
/// </summary>
public enum SaveSceneResult
{
    /// <summary>
    /// scene was not saved due to the user cancelled by clicking cancel, not because the user does not want to save the scene (that would be <see cref="SceneWasNotSavedBecauseUserDoesNotWantToSave"/>)
    /// </summary>
    SceneWasNotSavedDueToUserCancel = -2,
    /// <summary>
    /// scene was not saved because the user does not want to save the scene (so the scene should continue without saving)
    /// </summary>
    SceneWasNotSavedBecauseUserDoesNotWantToSave = -1,
    /// <summary>
    /// The sign encodes the outcome: negative means the user chose not to save, zero means saved,
    /// positive means saving failed or was not possible.
    /// </summary>
    SceneWasSaved = 0,
    /// <summary>
    ///  scene could not be saved due to an error
    /// </summary>
    SceneWasNotSavedDueToError = 1,
    /// <summary>
    /// scene was not saved since the scene is empty
    /// </summary>
    SceneWasNotSavedBecauseCurrentJawOrSceneIsEmpty = 2,
    /// <summary>
    /// Like the values above it, any new failure reason belongs in the positive range.
    /// </summary>
    SceneWasNotSavedBecauseItsNotPossibleInCurrentState = 3,
    CannotSaveDueToDemoOrViewOnlyMode = 4,
}
