/*
 * Undo/redo engine contract: undo, redo, availability flags and a change event.
 */
using System;

namespace DentalHelperLib.UndoRedo;

public interface IUndoRedoEngine
{
    void Undo();
    void Redo();

    Boolean HasUndo
    {
        get;
    }
    Boolean HasRedo
    {
        get;
    }

    event UndoRedoChangedHandler Changed;

}
