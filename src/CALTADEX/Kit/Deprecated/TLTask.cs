using System;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;

namespace CALTADEX.Kit.Deprecated;

/// <summary>
/// Wrapper for non-blocking operations across main thread and arbitrary queue
/// </summary>
public static class TLTask
{
    /// <summary>
    /// Use this to set the thread to interact with the UI
    /// </summary>
    public static TaskScheduler uiThread;

    public static readonly CancellationToken nullToken = new CancellationToken();
        
    // Default Queuing

    public static Task<T> run<T>(Func<T> f, TaskScheduler s = null)
    {
        // Giving TaskScheduler.Default explicitly stops a nested StartNew from running on whatever
        // scheduler is current.
        return Task.Factory.StartNew(f, CancellationToken.None, TaskCreationOptions.None, s != null ? s : TaskScheduler.Default);
    }

    public static Task run(Action f, TaskScheduler s = null)
    {
        return Task.Factory.StartNew(f, CancellationToken.None, TaskCreationOptions.None, s != null ? s : TaskScheduler.Default);
    }
    
    // UI Queuing

    public static Task<T> runui<T>(Func<T> f) 
    {
        if(uiThread == null)
        {
            // Thrown when uiThread was never set.
            throw new ArgumentNullException("No UI thread set");
        }
        return run<T>(f, uiThread);
    }

    public static Task runui(Action f)
    {
        if(uiThread == null)
        {
            throw new ArgumentNullException("No UI thread set");
        }
        return run(f, uiThread);
    }
}
