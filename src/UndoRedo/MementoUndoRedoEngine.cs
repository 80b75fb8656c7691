/*
 * Memento-style undo/redo history in which each step restores a saved state; the oldest undo entry
 * acts as the base state and is never undone. Adding a step clears redo, and every change raises
 * Changed.
 */
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib.UndoRedo;

public class MementoUndoRedoEngine : IUndoRedoEngine
{
    private List<IUndoRedoStep> undo = new List<IUndoRedoStep>();
    private List<IUndoRedoStep> redo = new List<IUndoRedoStep>();

    public event UndoRedoChangedHandler? Changed;

    public void Undo()
    {
        if (!HasUndo)
        {
            return;
        }
        // The top step moves to redo, and the step beneath it restores its state; for example,
        // undo [A,B,C] becomes [A,B] with redo [C], and B.Undo() runs.
        redo.Add(undo[^1]);
        undo.RemoveAt(undo.Count - 1);
        undo.Last().Undo();
        OnChanged();
    }

    public void Redo()
    {
        if (!HasRedo)
        {
            return;
        }
        // The redo top is reapplied before it moves back onto undo.
        redo[^1].Redo();
        undo.Add(redo[^1]);
        redo.RemoveAt(redo.Count - 1);
        OnChanged();
    }

    public bool HasUndo
    {
        get { return undo.Count > 1; }
    }

    public bool HasRedo
    {
        get { return redo.Count > 0; }
    }

    public void Add(IUndoRedoStep step)
    {
        undo.Add(step);
        redo.Clear();
        OnChanged();
    }

    private void OnChanged()
    {
        if (Changed != null)
        {
            Changed(this);
        }
    }
}
