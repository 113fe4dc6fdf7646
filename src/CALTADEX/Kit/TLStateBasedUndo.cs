/*
 * Keeps a history of whole state snapshots: the top of one stack is the current state, and undo
 * moves it onto a redo stack. Pushing a fresh state discards every redoable state. Undo never
 * removes the bottom snapshot, so the first pushed state acts as the floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Kit;

/// <summary>
/// Stores a series of objects to track state
/// </summary>
public class TLStateBasedUndo : TLStateBasedUndo<object>
{
    
}

/// <summary>
/// Stores a series of objects to track state
/// </summary>
public class TLStateBasedUndo<T>
{
    Stack<T> _states;
    Stack<T> _undoneStates;
    
    /// <summary>
    /// Instantiate undo stack
    /// </summary>
    public TLStateBasedUndo()
    {
        _states = new Stack<T>();
        _undoneStates = new Stack<T>();
    }

    public T state
    {
        get { return _states.Peek(); }
    }
    
    public bool canUndo { get { return _states.Count > 1; } }
    public bool canRedo { get { return _undoneStates.Count > 0; } }

    public T undo()
    {
        if(_states.Count > 1)
        {
            _undoneStates.Push(_states.Pop());
        }
        return state;
    }

    public T redo()
    {
        if(_undoneStates.Count > 0)
        {
            _states.Push(_undoneStates.Pop());
        }
        return state;
    }

    public void pushState(T state)
    {
        _undoneStates.Clear();
        _states.Push(state);
    }

    public T[] last(int n)
    {
        // Stack enumerates newest first, so Reverse makes it oldest first and the skip keeps the
        // newest n. With A, B, C pushed, last(2) skips 1 and gives [B, C].
        n = Math.Max(0, _states.Count - n);
        return _states.Reverse().Skip(n).ToArray();
    }

    public void clear()
    {
        _states.Clear();
    }
}
