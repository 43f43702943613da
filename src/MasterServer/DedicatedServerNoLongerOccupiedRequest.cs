/*
 * Marks one room on a dedicated server as no longer occupied, sending the server id, the server's
 * creation time and the room id after the base header.
 */
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class DedicatedServerNoLongerOccupiedRequest : BaseMasterServerReliableRequest, IDedicatedServerClientToServerMessage
    {
        public static PacketPool<DedicatedServerNoLongerOccupiedRequest> pool => ThreadStaticPacketPool<DedicatedServerNoLongerOccupiedRequest>.pool;

        public string id = null!;

        public string dedicatedServerId { get; private set; } = null!;
        public long dedicatedServerCreationTime { get; private set; }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            // The server id, its creation time and the room id go on the wire, in this order.
            // Deserialize reads them the same way.
            writer.Put(dedicatedServerId!);
            writer.Put(dedicatedServerCreationTime);
            writer.Put(id);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            dedicatedServerId = reader.GetString();
            dedicatedServerCreationTime = reader.GetLong();
            id = reader.GetString();
        }

        /// <summary>
        /// There are no byte buffers to clear, so Release only hands the instance to the pool; the
        /// null-forgiving operator on this has no effect.
        /// </summary>
        public override void Release() => pool.Release(this!);

        /// <summary>
        /// The server id and creation time have private setters, so within this class only Init and
        /// Deserialize set them.
        /// </summary>
        public DedicatedServerNoLongerOccupiedRequest Init(string dedicatedServerId, long dedicatedServerCreationTime, string id)
        {
            this.dedicatedServerId = dedicatedServerId;
            this.dedicatedServerCreationTime = dedicatedServerCreationTime;
            this.id = id;
            return this;
        }
    }
}
