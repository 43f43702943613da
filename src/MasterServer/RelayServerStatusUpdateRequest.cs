/*
 * Reports a relay server's current player count. The server id, its creation time, the relay id
 * and the count follow the base header in that order, and Deserialize reads them back the same
 * way. Unlike the matchmaking status update, it has no game state field.
 */
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class RelayServerStatusUpdateRequest : BaseMasterServerReliableRequest, IDedicatedServerClientToServerMessage
    {
        public static PacketPool<RelayServerStatusUpdateRequest> pool => ThreadStaticPacketPool<RelayServerStatusUpdateRequest>.pool!;

        public string dedicatedServerId { get; private set; } = null!;
        public long dedicatedServerCreationTime { get; private set; }

        public string id = null!;
        public int currentPlayerCount;

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put(dedicatedServerId);
            writer.Put(dedicatedServerCreationTime);
            writer.Put(id);
            // The count is the last field, cast to uint for the varint and back to int in
            // Deserialize.
            writer.PutVarUInt((uint)currentPlayerCount);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            dedicatedServerId = reader.GetString();
            dedicatedServerCreationTime = reader.GetLong();
            id = reader.GetString();
            currentPlayerCount = (int)reader.GetVarUInt();
        }

        public override void Release() => pool.Release(this);

        /// <summary>
        /// Returns this, so a pooled instance can be filled and sent in one expression.
        /// </summary>
        public RelayServerStatusUpdateRequest Init(string dedicatedServerId, long dedicatedServerCreationTime, string id, int currentPlayerCount)
        {
            this.dedicatedServerId = dedicatedServerId;
            this.dedicatedServerCreationTime = dedicatedServerCreationTime;
            this.id = id;
            this.currentPlayerCount = currentPlayerCount;
            return this;
        }
    }
}
