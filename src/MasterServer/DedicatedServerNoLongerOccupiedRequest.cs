using LiteNetLib.Utils;

namespace MasterServer
{
    /// <summary>
    /// Tells the master server that the room with this id no longer occupies the dedicated server.
    /// </summary>
    internal class DedicatedServerNoLongerOccupiedRequest : BaseMasterServerReliableRequest, IDedicatedServerClientToServerMessage
    {
        public static PacketPool<DedicatedServerNoLongerOccupiedRequest> pool => ThreadStaticPacketPool<DedicatedServerNoLongerOccupiedRequest>.pool;

        public string id = null!;

        public string dedicatedServerId { get; private set; } = null!;
        public long dedicatedServerCreationTime { get; private set; }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            // Only the server id and room id go on the wire, in this order. Deserialize reads them
            // the same way.
            writer.Put(dedicatedServerId!);
            writer.Put(id);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            dedicatedServerId = reader.GetString();
            id = reader.GetString();
        }

        public override void Release() => pool.Release(this!);

        public DedicatedServerNoLongerOccupiedRequest Init(string dedicatedServerId, string id)
        {
            this.dedicatedServerId = dedicatedServerId;
            this.id = id;
            return this;
        }
    }
}
