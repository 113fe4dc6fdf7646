/*
 * A step that can be performed, reversed and described.
 */
namespace CALTADEX.Kit
{
    public interface TLUndoStep
    {
        void performAction();
        void performUndoAction();
        string description { get; }
    }
}
