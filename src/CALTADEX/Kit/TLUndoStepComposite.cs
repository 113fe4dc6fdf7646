/*
 * Groups several undo steps into one. Performing runs them in order, undoing runs them in reverse,
 * and the optional completion runs once after either pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Kit;

public class TLUndoStepComposite : TLUndoStep
{
    TLUndoStep[] _steps;
    Action _completion;
    
    public TLUndoStepComposite(TLUndoStep[] steps, Action completion = null)
    {
        _steps = steps;
        _completion = completion;
    }
    
    public TLUndoStepComposite(Action completion = null)
    {
        _steps = new TLUndoStep[] {};
        _completion = completion;
    }

    public void addStep(TLUndoStep step)
    {
        // Union drops items already present by default equality, so adding the same step instance
        // twice keeps one copy. The array is rebuilt on each call.
        _steps = _steps.Union(new TLUndoStep[] { step }).ToArray();
    }

    public void addSteps(IEnumerable<TLUndoStep> steps)
    {
        _steps = _steps.Union(steps).ToArray();
    }
    
    public void performAction()
    {
        foreach(TLUndoStep step in _steps)
        {
            step.performAction();
        }
        if(_completion != null)
        {
            _completion();
        }
    }

    public void performUndoAction()
    {
        // Reverse order undoes later steps before the ones they followed.
        foreach(TLUndoStep step in _steps.Reverse())
        {
            step.performUndoAction();
        }
        if(_completion != null)
        {
            _completion();
        }
    }

    public string description
    {
        get
        {
            string s = "Composite step:\n";
            foreach(TLUndoStep step in _steps)
            {
                s += step.description + "\n";    
            }
            return s;
        }
    }
}
