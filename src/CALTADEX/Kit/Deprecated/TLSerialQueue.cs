using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace CALTADEX.Kit.Deprecated;

/// <summary>
/// Enqueue asynchronous operations in a serial queue
/// </summary>
public class TLSerialQueue
{
    ConcurrentQueue<Action> _q;
    Task _process;
    TLThread _thread;
    
    /// <summary>
    /// Create a serial queue for a specific dispatch thread
    /// </summary>
    public TLSerialQueue(TLThread thread)
    {
        _q = new ConcurrentQueue<Action>();
        _thread = thread;
    }
    
    /// <summary>
    /// Enqueue an action to be performed asynchronously in a defined serial queue
    /// </summary>
    public void enqueue(Action action)
    {
        _q.Enqueue(action);
        start();
    }

    void start()
    {
        // Status values above WaitingForChildrenToComplete are the finished ones: RanToCompletion,
        // Canceled and Faulted. The lock lets only one caller see no loop running and start one.
        lock(_q)
        if(_process == null || _process.Status > TaskStatus.WaitingForChildrenToComplete)
        {
            _process = _thread.DispatchAsync(() =>
            {
                // Actions run one at a time in queue order. If one throws, the loop stops and the
                // rest wait for the next enqueue, which starts a new loop because the task is then
                // Faulted.
                while(_q.TryDequeue(out Action op))
                {
                    op();
                }
                lock(_q) _process = null;
                // An action enqueued after the loop found the queue empty saw this loop running.
                if(!_q.IsEmpty) start();
            }
            );
        }
    }
}
