/*
 * Shared base for connect requests. It holds the user id and name and the key-exchange inputs, a
 * random value and a public key. Serialize writes them after the base request fields in the order
 * userId, userName, random, publicKey, and Deserialize reads them back in that order. The With
 * methods return the same instance, so calls can be chained.
 */
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal abstract class BaseConnectToServerRequest : BaseReliableRequest, IUserMasterServerClientToServerMessage
    {
        public readonly ByteArrayNetSerializable random = new ByteArrayNetSerializable("random", 32);
        public readonly ByteArrayNetSerializable publicKey = new ByteArrayNetSerializable("publicKey", 0, 256);
        public string userId { get; protected set; }
        public string userName { get; protected set; }

        public BaseConnectToServerRequest WithUserIdAndName((string, string) idPair)
        {
            userId = idPair.Item1;
            userName = idPair.Item2;
            return this;
        }

        public BaseConnectToServerRequest WithEncryptionParams(byte[] random, byte[] publicKey)
        {
            this.random.data = random;
            this.publicKey.data = publicKey;
            return this;
        }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put(userId);
            writer.Put(userName);
            random.Serialize(writer);
            publicKey.Serialize(writer);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            userId = reader.GetString();
            userName = reader.GetString();
            random.Deserialize(reader);
            publicKey.Deserialize(reader);
        }

        /// <summary>
        /// Release only clears the two byte arrays and does not return the instance to any pool.
        /// Subclasses call this base and then release to their own pool, as ConnectToServerRequest
        /// does.
        /// </summary>
        public override void Release()
        {
            random.Clear();
            publicKey.Clear();
        }
    }
}
