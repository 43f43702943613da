/*
 * A user master server multipart message whose fields and serialization come from
 * BaseMultipartMessage. Its own behavior is only returning itself to the pool on Release.
 */
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class UserMasterServerMultipartMessage : BaseMultipartMessage, IUserMasterServerMessage
    {
        public static PacketPool<UserMasterServerMultipartMessage> pool => ThreadStaticPacketPool<UserMasterServerMultipartMessage>.pool;
        
        public override void Release()
        {
            pool.Release(this);
        }
    }
}
