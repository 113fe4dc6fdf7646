/*
 * Holds shared TLThread queues: a default one on the default task scheduler, and a main one that
 * must be assigned before any read, since reading it unset throws.
 */
using System;

namespace CALTADEX.Kit.Deprecated;

/// <summary>
/// Dispatch queue convenience functions
/// </summary>
public static class TLDispatch
{
    public static TLThread MainQueue
    {
        get
        {
            if(_main == null)
            {
                throw new System.ApplicationException("MainQueue not initialised");
            }
            return _main;
        }
        set
        {
            _main = value;
        }
    }
    
    public static readonly Action noop = () => { };

    public static TLThread DefaultQueue { get; } = new TLThread();
    
    static TLThread _main;
}
