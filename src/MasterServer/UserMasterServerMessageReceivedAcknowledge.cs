/*
 * Acknowledges receipt of a user master server message. All serialization comes from the base
 * class, and Release returns the instance to its ThreadStaticPacketPool.
 */
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class UserMasterServerMessageReceivedAcknowledge : BaseAcknowledgeMessage, IUserMasterServerMessage
    {
        public static PacketPool<UserMasterServerMessageReceivedAcknowledge> pool => ThreadStaticPacketPool<UserMasterServerMessageReceivedAcknowledge>.pool;

        public override void Release()
        {
            pool.Release(this);
        }
    }
}
