namespace DentalHelperLib;

/// <summary>
/// sender is the concrete UndoRedoControlInformation, not the interface; true means undo, false
/// means redo.
/// </summary>
public delegate void UndoRedoActionEventHandler(UndoRedoControlInformation sender, bool undo_otherwise_redo);

/// <summary>
/// undo redo information controls that are usually positioned on top right corner of control host docked windows
/// </summary>
public interface IUndoRedoControlInformation
{
    event UndoRedoActionEventHandler OnUndoRedoActionFailedEvent;

    event UndoRedoActionEventHandler OnUndoRedoActionSuccessEvent;

}
