/*
 * Builds undo steps from delegates. Performing or undoing calls the matching delegate with 0, then
 * calls afterEach with 0 if it is set. Null yields a step that does nothing and has an empty
 * description.
 */
using System;

namespace CALTADEX.Kit;

public sealed class TLUndoStepAction : TLUndoStep
{
    string _name;
    
    /// <summary>
    /// The name becomes the description. perform and undo are called without a null check, so both
    /// must be set before the step is used.
    /// </summary>
    public static TLUndoStepAction Make(string name, Action<int> action, Action<int> undoAction, Action<int> afterEach = null)
    {
        return new TLUndoStepAction() { perform = action, undo = undoAction, afterEach = afterEach, _name = name };
    }

    private TLUndoStepAction() { }

    public Action<int> perform { get; set; }
    public Action<int> undo { get; set; }
    public Action<int> afterEach { get; set; }
    
    public void performAction()
    {
        perform(0);
        if(afterEach != null)
        {
            afterEach(0);
        }        
    }

    public void performUndoAction()
    {
        undo(0);
        if(afterEach != null)
        {
            afterEach(0);
        }
    }

    public string description { get { return _name; } }
    
    public static TLUndoStep Null
    {
        get
        {
            // Returns a new instance on every read.
            return new NullStep();
        }
    }
    
    private class NullStep : TLUndoStep
    {
        public void performAction()
        {
        }
        public void performUndoAction()
        {
        }
        public string description { get { return string.Empty; } }
    }
}
