/*
 * Holds state that changes only through a reducer: dispatch replaces state with reducer(action,
 * state), then hands the new state to the listener. A flag rejects dispatch calls made from inside
 * the reducer. The listener runs after the flag is cleared, so it may dispatch again.
 */
using System;

namespace CALTADEX.StateKit;

public sealed class StoreAction
{
    public string eventName { get; set; }
    public object payload { get; set; }

    public static StoreAction m(string e, object p = null)
    {
        return new StoreAction() { eventName = e, payload = p };
    }         
}

public class GenericStore<TState, TAction>
{
    public Action<TState> listener { get; set; }
    public TState state { get; set; }
    public Func<TAction, TState, TState> reducer { get; set; }

    bool _dispatching = false;

    public TState dispatch(TAction action)
    {
        if(_dispatching)
        {
            throw new System.NotSupportedException("cannot dispatch events inside reducer");   
        }
        try
        {
            _dispatching = true;
            state = reducer(action, state);                
        }
        finally
        {
            _dispatching = false;
        }
        listener?.Invoke(state);
        return state;
    }
}

public class Store<TState> : GenericStore<TState, StoreAction>
{
    public Store()
    {
    }
}
