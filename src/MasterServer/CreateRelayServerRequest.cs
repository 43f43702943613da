/*
 * Asks for a relay server that links two users, an owner and a client. Each user comes with an id,
 * a name, an endpoint, random bytes and a public key, and the two share one secret. Serialize
 * writes the secret, then the five owner fields, then the five client fields, and Deserialize
 * reads them in exactly that order, so any new field must go into both methods at the same
 * position. Init fills a pooled instance and returns it, and Release clears all four byte buffers
 * before giving it back to the pool.
 */
using LiteNetLib.Utils;
using System.Net;

namespace MasterServer
{
    internal class CreateRelayServerRequest : BaseMasterServerReliableRequest, 
        IDedicatedServerServerToClientMessage
    {
        public static PacketPool<CreateRelayServerRequest> pool => ThreadStaticPacketPool<CreateRelayServerRequest>.pool;

        public string secret = null!;

        public string ownerUserId = null!;
        public string ownerUserName = null!;
        public IPEndPoint ownerEndPoint = null!;

        public readonly ByteArrayNetSerializable ownerRandom = new ByteArrayNetSerializable("ownerRandom", 32);
        public readonly ByteArrayNetSerializable ownerPublicKey = new ByteArrayNetSerializable("ownerPublicKey", 0, 256);

        public string clientUserId = null!;
        public string clientUserName = null!;
        public IPEndPoint clientEndPoint = null!;

        public readonly ByteArrayNetSerializable clientRandom = new ByteArrayNetSerializable("clientRandom", 32);
        public readonly ByteArrayNetSerializable clientPublicKey = new ByteArrayNetSerializable("clientPublicKey", 0, 256);

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put(secret);
            writer.Put(ownerUserId);
            writer.Put(ownerUserName);
            // The endpoint is written with the NetDataWriter overload for IPEndPoint and read back
            // with GetNetEndPoint.
            writer.Put(ownerEndPoint);
            writer.Put(ownerRandom);
            writer.Put(ownerPublicKey);
            writer.Put(clientUserId);
            writer.Put(clientUserName);
            writer.Put(clientEndPoint);
            writer.Put(clientRandom);
            writer.Put(clientPublicKey);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            secret = reader.GetString();
            ownerUserId = reader.GetString();
            ownerUserName = reader.GetString();
            // The null-forgiving operator only silences the nullable warning and does not check
            // what GetNetEndPoint returns.
            ownerEndPoint = reader.GetNetEndPoint()!;
            ownerRandom.Deserialize(reader);
            ownerPublicKey.Deserialize(reader);
            clientUserId = reader.GetString();
            clientUserName = reader.GetString();
            clientEndPoint = reader.GetNetEndPoint()!;
            clientRandom.Deserialize(reader);
            clientPublicKey.Deserialize(reader);
        }

        /// <summary>
        /// All four ByteArrayNetSerializable fields are cleared, owner and client alike, before the
        /// instance goes back to the pool.
        /// </summary>
        public override void Release()
        {
            ownerRandom.Clear();
            ownerPublicKey.Clear();
            clientRandom.Clear();
            clientPublicKey.Clear();
            pool.Release(this);
        }

        /// <summary>
        /// Parameters are grouped owner first and client second, which matches the wire order.
        /// </summary>
        public CreateRelayServerRequest Init(
            string secret,
            string ownerUserId, string ownerUserName, IPEndPoint ownerEndPoint, byte[] ownerRandom, byte[] ownerPublicKey,
            string clientUserId, string clientUserName, IPEndPoint clientEndPoint, byte[] clientRandom, byte[] clientPublicKey)
        {
            this.secret = secret;
            this.ownerUserId = ownerUserId;
            this.ownerUserName = ownerUserName;
            this.ownerEndPoint = ownerEndPoint;
            this.ownerRandom.data = ownerRandom;
            this.ownerPublicKey.data = ownerPublicKey;
            this.clientUserId = clientUserId;
            this.clientUserName = clientUserName;
            this.clientEndPoint = clientEndPoint;
            this.clientRandom.data = clientRandom;
            this.clientPublicKey.data = clientPublicKey;

            return this;
        }
    }
}
