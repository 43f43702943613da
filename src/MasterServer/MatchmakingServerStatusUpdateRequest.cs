/*
 * Reports the live status of one room on a dedicated server. After the base header it writes the
 * server id, the server's creation time, the room id, the game state and the current player count,
 * and Deserialize reads the same five fields in the same order. Init fills a pooled instance and
 * returns it, and Release hands it back to the pool.
 */
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class MatchmakingServerStatusUpdateRequest : BaseMasterServerReliableRequest, IDedicatedServerClientToServerMessage
    {
        public static PacketPool<MatchmakingServerStatusUpdateRequest> pool => ThreadStaticPacketPool<MatchmakingServerStatusUpdateRequest>.pool;

        public string id = null!;
        public int currentPlayerCount;
        public GameStateType gameState;

        public string dedicatedServerId { get; private set; } = null!;
        public long dedicatedServerCreationTime { get; private set; }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put(dedicatedServerId);
            writer.Put(dedicatedServerCreationTime);
            writer.Put(id);
            // The game state and the player count both go as unsigned varints, with the game state
            // first. Small values such as a state of 2 take one byte, and each is cast back to its
            // type on read.
            writer.PutVarUInt((uint)gameState);
            writer.PutVarUInt((uint)currentPlayerCount);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            dedicatedServerId = reader.GetString();
            dedicatedServerCreationTime = reader.GetLong();
            id = reader.GetString();
            gameState = (GameStateType)reader.GetVarUInt();
            currentPlayerCount = (int)reader.GetVarUInt();
        }

        public override void Release() => pool.Release(this);

        public MatchmakingServerStatusUpdateRequest Init(string dedicatedServerId, long dedicatedServerCreationTime, string id, GameStateType gameState, int currentPlayerCount)
        {
            this.dedicatedServerId = dedicatedServerId;
            this.dedicatedServerCreationTime = dedicatedServerCreationTime;
            this.id = id;
            this.gameState = gameState;
            this.currentPlayerCount = currentPlayerCount;

            return this;
        }
    }
}
