/*
 * Reports the outcome of creating a relay server in the same shape as the matchmaking response,
 * but without a player limit. The dedicated server id, its creation time and the result byte
 * always go out. The room id, port, random bytes and public key follow only on Success, and
 * Deserialize mirrors that branching. InitForSuccess sets the result to Success itself, while
 * InitForFailure stores whatever result it is given.
 */
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class CreateRelayServerResponse : BaseMasterServerReliableResponse, IDedicatedServerClientToServerMessage
    {
        public enum Result
        {
            Success,
            NoAvailableServerSlots,
            UnknownError,
        }

        public static PacketPool<CreateRelayServerResponse> pool => ThreadStaticPacketPool<CreateRelayServerResponse>.pool;

        public Result result;
        public string id = null!;
        public int port;

        public readonly ByteArrayNetSerializable random = new ByteArrayNetSerializable("random", 32);
        public readonly ByteArrayNetSerializable publicKey = new ByteArrayNetSerializable("publicKey", 0, 256);

        /// <summary>
        /// Gives the enum value as a byte (for example, NoAvailableServerSlots is 1), and the
        /// string property gives its name for text output.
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

            // Failure messages end after the result byte, so any reader must make the same Success
            // check to know whether more fields follow.
            if (result == Result.Success)
            {
                writer.Put(id);
                // The int port is cast to uint for the varint and cast back to int on read.
                writer.PutVarUInt((uint)port);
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
        /// Leaves id, port and the buffers as they are. If Success were passed here, Serialize
        /// would write those fields with whatever values they already hold.
        /// </summary>
        public CreateRelayServerResponse InitForFailure(string dedicatedServerId, long dedicatedServerCreationTime, Result result)
        {
            this.dedicatedServerId = dedicatedServerId;
            this.dedicatedServerCreationTime = dedicatedServerCreationTime;
            this.result = result;
            return this;
        }

        public CreateRelayServerResponse InitForSuccess(string dedicatedServerId, long dedicatedServerCreationTime, string id, int port, byte[] random, byte[] publicKey)
        {
            this.dedicatedServerId = dedicatedServerId;
            this.dedicatedServerCreationTime = dedicatedServerCreationTime;
            result = Result.Success;
            this.id = id;
            this.port = port;
            this.random.data = random;
            this.publicKey.data = publicKey;
            return this;
        }
    }
}
