/*
 * Declares the contract for turning a motion state into bytes.
 */
namespace DrareNex.SimHubPlugin
{
    public interface IProtocolEncoder
    {
        byte[] Encode(in MotionState state);
    }
}
