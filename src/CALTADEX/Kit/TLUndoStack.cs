/*
 * Keeps a list of done steps and a stack of undone ones. Undo takes the newest done step, runs its
 * undo action and moves it to the redo stack; redo does the reverse. Adding a step, whether or not
 * it is run, discards every redoable step.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CALTADEX.Kit;

public sealed class TLUndoStack
{
    ObservableCollection<TLUndoStep> _actions = new ObservableCollection<TLUndoStep>();
    Stack<TLUndoStep> _undidActions = new Stack<TLUndoStep>();
    
    public TLUndoStep addStep(TLUndoStep step)
    {
        _actions.Add(step);
        _undidActions.Clear();
        return step;
    }
    
    public TLUndoStep performStep(TLUndoStep step)
    {
        _actions.Add(step);
        _undidActions.Clear();
        // The step is recorded before it runs, so if performAction throws it stays in the list as
        // if it had been done.
        step.performAction();
        return step;
    }

    public bool canUndo { get { return _actions.Count > 0; } }
    public bool canRedo { get { return _undidActions.Count > 0; } }

    public TLUndoStep last { get { return _actions.LastOrDefault(); } }

    public void undo()
    {
        if(_actions.Count > 0)
        {
            TLUndoStep last = _actions[_actions.Count - 1];
            _actions.RemoveAt(_actions.Count - 1);
            last.performUndoAction();
            _undidActions.Push(last);
        }
    }

    public void redo()
    {
        if(_undidActions.Count > 0)
        {
            TLUndoStep next = _undidActions.Pop();
            next.performAction();
            _actions.Add(next);
        }
    }

    public IEnumerable<TLUndoStep> steps { get { return _actions; } }

    public void clear()
    {
        _actions.Clear();
        _undidActions.Clear();
    }
}
