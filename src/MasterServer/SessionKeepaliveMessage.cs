/*
 * An empty unreliable message that the handler sends periodically while authenticated. It has no
 * payload, so it writes and reads nothing, and Release returns it to the ThreadStaticPacketPool.
 */
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class SessionKeepaliveMessage : IUnconnectedUnreliableMessage, IUserMasterServerMessage, IPoolablePacket 
    {
        public static PacketPool<SessionKeepaliveMessage> pool => ThreadStaticPacketPool<SessionKeepaliveMessage>.pool;
        
        public void Serialize(NetDataWriter writer)
        {
        }

        public void Deserialize(NetDataReader reader)
        {
        }

        public void Release()
        {
            pool.Release(this);
        }
    }
}
