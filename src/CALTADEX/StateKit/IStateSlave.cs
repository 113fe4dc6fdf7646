/*
 * Objects implementing this accept a state of type T and apply it.
 */
namespace CALTADEX.StateKit
{
    public interface IStateSlave<T>
    {
        void applyState(T state);
    }
}
