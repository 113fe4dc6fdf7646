/*
 * Lets an object expose a settable delegate typed by the protocol parameter.
 */
namespace CALTADEX.Kit
{
    public interface IDelegator<TProtocol>
    {
        TProtocol @delegate
        {
            get;
            set;
        }
    }
}
