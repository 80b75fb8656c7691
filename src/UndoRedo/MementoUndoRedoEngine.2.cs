/*
 * Keeps undo and redo lists of steps in which the newest undo entry stands for the current state.
 * Undo moves that entry to redo and calls Undo on the entry below it. Redo calls Redo on the
 * newest redo entry and moves it back. Every change raises Changed.
 */
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib.UndoRedo
{
  public class MementoUndoRedoEngine : IUndoRedoEngine
  {
    private List<IUndoRedoStep> undo = new List<IUndoRedoStep>();
    private List<IUndoRedoStep> redo = new List<IUndoRedoStep>();

    public event UndoRedoChangedHandler Changed;

    public void Undo()
    {
      if (!HasUndo)
      {
        return;
      }

      redo.Add(undo[undo.Count - 1]);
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

      redo[redo.Count - 1].Redo();
      undo.Add(redo[redo.Count - 1]);
      redo.RemoveAt(redo.Count - 1);

      OnChanged();
    }

    public bool HasUndo
    {
      // The first entry is a baseline that is never undone, so [A,B,C] undoes to [A,B] with B
      // restored, then to [A], and stops there.
      get { return undo.Count > 1; }
    }

    public bool HasRedo
    {
      get { return redo.Count > 0; }
    }

    public void Add(IUndoRedoStep step)
    {
      // Adding clears the redo list, so old redo steps from a discarded branch are dropped.
      redo.Clear();
      undo.Add(step);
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
}
