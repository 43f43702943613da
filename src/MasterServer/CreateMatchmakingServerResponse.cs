/*
 * Reports the outcome of creating a matchmaking server. The dedicated server's id, its creation
 * time and a result byte are always sent, and the room id, port, player limit, random bytes and
 * public key follow only when the result is Success. InitForFailure and InitForSuccess fill a
 * pooled instance, and Serialize and Deserialize branch on the result in the same way. Release
 * clears the byte buffers and returns the instance to its pool.
 */
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class CreateMatchmakingServerResponse : BaseMasterServerReliableResponse, IDedicatedServerClientToServerMessage
    {
        /// <summary>
        /// The values are implicit, 0 to 2, and travel as one byte. Reordering or inserting members
        /// changes the number a peer reads for the same name.
        /// </summary>
        public enum Result
        {
            Success,
            NoAvailableServerSlots,
            UnknownError,
        }

        public static PacketPool<CreateMatchmakingServerResponse> pool => ThreadStaticPacketPool<CreateMatchmakingServerResponse>.pool;

        public Result result;
        public string id = null!;
        public int port;
        public int maxPlayerCount;

        public readonly ByteArrayNetSerializable random = new ByteArrayNetSerializable("random", 32);
        public readonly ByteArrayNetSerializable publicKey = new ByteArrayNetSerializable("publicKey", 0, 256);

        /// <summary>
        /// Gives the same number that is written to the wire; for example, UnknownError gives 2.
        /// </summary>
        public override byte resultCode => (byte)result;
        public override string resultCodeString => result.ToString();
        public string dedicatedServerId { get; private set; } = null!;
        public long dedicatedServerCreationTime { get; private set; }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put(dedicatedServerId!);
            writer.Put(dedicatedServerCreationTime);
            writer.Put((byte)result);

            // A failure message ends after the result byte. Deserialize checks the same condition,
            // so both sides agree on where the message stops.
            if (result == Result.Success)
            {
                writer.Put(id);
                // The port goes as an unsigned varint and the player limit as a signed one, and
                // Deserialize reads each back with the matching method.
                writer.PutVarUInt((uint)port);
                writer.PutVarInt(maxPlayerCount);
                writer.Put(random);
                writer.Put(publicKey);
            }
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            dedicatedServerId = reader.GetString();
            dedicatedServerCreationTime = reader.GetLong();
            result = (Result)reader.GetByte();

            if (result == Result.Success)
            {
                id = reader.GetString();
                port = (int)reader.GetVarUInt();
                maxPlayerCount = reader.GetVarInt();
                random.Deserialize(reader);
                publicKey.Deserialize(reader);
            }
        }

        public override void Release()
        {
            random.Clear();
            publicKey.Clear();
            pool.Release(this);
        }

        /// <summary>
        /// Leaves id, port, the player limit and the buffers untouched, because Serialize writes
        /// them only when the result is Success.
        /// </summary>
        public CreateMatchmakingServerResponse InitForFailure(string dedicatedServerId, long dedicatedServerCreationTime, Result result)
        {
            this.dedicatedServerId = dedicatedServerId;
            this.dedicatedServerCreationTime = dedicatedServerCreationTime;
            this.result = result;
            return this;
        }

        public CreateMatchmakingServerResponse InitForSuccess(string dedicatedServerId, long dedicatedServerCreationTime, string id, int port, byte[] random, byte[] publicKey, int maxPlayerCount)
        {
            this.dedicatedServerId = dedicatedServerId;
            this.dedicatedServerCreationTime = dedicatedServerCreationTime;
            result = Result.Success;
            this.id = id;
            this.port = port;
            this.maxPlayerCount = maxPlayerCount;
            this.random.data = random;
            this.publicKey.data = publicKey;
            return this;
        }
    }
}
