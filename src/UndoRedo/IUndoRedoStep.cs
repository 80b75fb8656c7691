/*
 * Change handler delegate and a contract for one undoable, redoable step.
 */
using System;

namespace DentalHelperLib.UndoRedo;

public delegate void UndoRedoChangedHandler(Object sender);
public interface IUndoRedoStep
{
    void Undo();
    void Redo();

}
