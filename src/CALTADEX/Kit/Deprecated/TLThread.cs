/*
 * Wraps one TaskScheduler so that started actions, and continuations that wait for a set of tasks
 * to finish, all run on it without cancellation. The parameterless constructor uses the default
 * scheduler, and each read of Current builds a new instance from the calling thread's
 * synchronization context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace CALTADEX.Kit.Deprecated;

public sealed class TLThread
{
    TaskScheduler _scheduler;

    public TLThread()
    {
        _scheduler = TaskScheduler.Default;
    }

    public TLThread(TaskScheduler scheduler)
    {
        _scheduler = scheduler;     
    }
    
    public Task DispatchAsync(Action action)
    {
        return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, _scheduler);
    }
    
    public Task<T> DispatchAsync<T>(Func<T> action)
    {
        return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, _scheduler);
    }

    public Task ContinueWhenAll(Task[] tasks, Action<Task[]> action)
    {
        return Task.Factory.ContinueWhenAll(tasks, action, CancellationToken.None, TaskContinuationOptions.None, _scheduler); 
    }

    public Task ContinueWhenAll<T>(Task<T>[] tasks, Action<Task<T>[]> action)
    {
        return Task.Factory.ContinueWhenAll(tasks, action, CancellationToken.None, TaskContinuationOptions.None, _scheduler); 
    }

    /// <summary>
    /// The delay is a Thread.Sleep inside a task on waitThread, so it holds one of that scheduler's
    /// threads for the whole wait. The result is then passed to continue_on with this object's
    /// scheduler and a wrapper that calls action.
    /// </summary>
    public Task DispatchAfter(int milliseconds, TaskScheduler waitThread, Action action)
    {
        return Task.Factory.StartNew(() => { Thread.Sleep(milliseconds); }, CancellationToken.None, TaskCreationOptions.None, waitThread)
            .continue_on(_scheduler, (Task t) => { action(); });
    }
    
    public TaskScheduler TaskScheduler { get { return _scheduler; } }
    
    public static TLThread Current { get { return new TLThread(TaskScheduler.FromCurrentSynchronizationContext()); } }
}
