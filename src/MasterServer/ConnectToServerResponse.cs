/*
 * Answers a connect request. A failure carries only the result byte. A success also carries the
 * user identity, secret and code, level mask, role flags, the server's endpoint, the server's
 * random and public key, the configuration and a manager id. InitForFailure refuses Success, so a
 * success response is built only through InitForSuccess, which sets every field. Serialize and
 * Deserialize branch on the same result check and must keep the same field order.
 */
using System;
using System.Net;
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class ConnectToServerResponse : BaseReliableResponse, IUserMasterServerServerToClientMessage
    {
        public enum Result : byte
        {
            Success = 0,
            InvalidSecret = 1,
            InvalidCode = 2,
            InvalidPassword = 3,
            ServerAtCapacity = 4,
            NoAvailableDedicatedServers = 5,
            VersionMismatch = 6,
            ConfigMismatch = 7,
            UnknownError = 8
        }

        public Result result;
        public string userId;
        public string userName;
        public string secret;
        public string code;
        public BeatmapLevelSelectionMask selectionMask;
        public bool isConnectionOwner;
        public bool isDedicatedServer;
        public IPEndPoint remoteEndPoint;
        public readonly ByteArrayNetSerializable random = new ByteArrayNetSerializable("random", 32);
        public readonly ByteArrayNetSerializable publicKey = new ByteArrayNetSerializable("publicKey", 0, 256);
        public GameplayServerConfiguration configuration;
        public static IPacketPool<ConnectToServerResponse> pool => ThreadStaticPacketPool<ConnectToServerResponse>.pool;
        protected virtual uint version => 4;
        public override byte resultCode => (byte) result;
        public override string resultCodeString => result.ToString();
        public string managerId;

        /// <summary>
        /// InitForFailure leaves all other fields as they were from any earlier use of the pooled
        /// instance. Serialize skips them because result is not Success.
        /// </summary>
        public ConnectToServerResponse InitForFailure(Result result)
        {
            if (result == Result.Success)
            {
                throw new ArgumentException("Called InitForFailure with result Success");
            }

            this.result = result;

            return this;
        }

        public ConnectToServerResponse InitForSuccess(string userId, string userName, string secret, string code,
            BeatmapLevelSelectionMask selectionMask, GameplayServerConfiguration configuration, bool isConnectionOwner, bool isDedicatedServer,
            IPEndPoint remoteEndPoint, byte[] random, byte[] publicKey, string managerId)
        {
            result = Result.Success;
            this.userId = userId;
            this.userName = userName;
            this.secret = secret;
            this.code = code;
            this.selectionMask = selectionMask;
            this.configuration = configuration;
            this.isConnectionOwner = isConnectionOwner;
            this.isDedicatedServer = isDedicatedServer;
            this.remoteEndPoint = remoteEndPoint;
            this.random.data = random;
            this.publicKey.data = publicKey;
            this.managerId = managerId;
            return this;
        }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);

            writer.Put((byte) result);

            if (result == Result.Success)
            {
                writer.Put(userId);
                writer.Put(userName);
                writer.Put(secret);
                selectionMask.Serialize(writer, version);

                // Both booleans are packed into one byte: bit 0 is isConnectionOwner and bit 1 is
                // isDedicatedServer. An owner on a dedicated server gives 1 | 2 = 3.
                byte flags = (byte)((isConnectionOwner ? 1 : 0) | (isDedicatedServer ? 2 : 0));
                writer.Put(flags);

                writer.Put(remoteEndPoint);
                random.Serialize(writer);
                publicKey.Serialize(writer);
                // code is written here, after the key material, not next to secret. Deserialize
                // reads it at the same position, so moving either call breaks the other side.
                writer.Put(code);
                configuration.Serialize(writer);
                writer.Put(managerId);
            }
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            // The result is read before any body field because it decides whether a body follows.
            result = (Result) reader.GetByte();

            if (result == Result.Success)
            {
                userId = reader.GetString();
                userName = reader.GetString();
                secret = reader.GetString();
                selectionMask = BeatmapLevelSelectionMask.Deserialize(reader, version);

                // A flags byte of 2 reads back as isConnectionOwner false and isDedicatedServer
                // true. Bits above bit 1 are ignored.
                byte flags = reader.GetByte();
                isConnectionOwner = (flags & 1) != 0;
                isDedicatedServer = (flags & 2) != 0;

                remoteEndPoint = reader.GetNetEndPoint();
                random.Deserialize(reader);
                publicKey.Deserialize(reader);
                code = reader.GetString();
                configuration = GameplayServerConfiguration.Deserialize(reader);
                managerId = reader.GetString();
            }
        }

        /// <summary>
        /// Clears both byte arrays before pooling. The other fields keep their old values until the
        /// next Init call.
        /// </summary>
        public override void Release()
        {
            random.Clear();
            publicKey.Clear();
            pool.Release(this);
        }
    }
}
