/*
 * Holds what is needed to have a matchmaking server created for a user: a secret, the level
 * selection mask, the user's id, name, endpoint, random bytes, public key and a gameplay
 * configuration. Serialize and Deserialize handle the fields in one fixed order after the base
 * header. The version property decides how the configuration travels: at version 3 the base class
 * sends only a hidden-or-public flag, and the nested V4 subclass sends the whole configuration at
 * the end. Instances come from a versioned pool, are filled by Init and go back through Release.
 */
using LiteNetLib.Utils;
using System.Net;

namespace MasterServer
{
    internal class CreateMatchmakingServerRequest : BaseMasterServerReliableRequest, IDedicatedServerServerToClientMessage
    {
        public static IVersionedPacketPool<CreateMatchmakingServerRequest> pool => VersionedThreadStaticPacketPool<CreateMatchmakingServerRequest, V4>.pool;
        /// <summary>
        /// Serialize, Deserialize and the selection mask's versioned calls all read this value, and
        /// V4 overrides it; both ends must use the same version, or the fields will not line up.
        /// </summary>
        protected virtual uint version => 3;
       
        public string secret = null!;
        public BeatmapLevelSelectionMask selectionMask;
        public string userId = null!;
        public string userName = null!;
        public IPEndPoint userEndPoint = null!;
        public GameplayServerConfiguration configuration;

        public readonly ByteArrayNetSerializable userRandom = new ByteArrayNetSerializable("random", 32);
        public readonly ByteArrayNetSerializable userPublicKey = new ByteArrayNetSerializable("publicKey", 0, 256);

        public override void Release()
        {
            userRandom.Clear();
            userPublicKey.Clear();
            pool.Release(this);
        }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put(secret);
            selectionMask.Serialize(writer, version); // versioning done here
            if (version < 4)
            {
                // Before version 4 a single bool stands for the whole configuration. It is true
                // for any discovery policy other than Public.
                writer.Put(configuration.discoveryPolicy != DiscoveryPolicy.Public);
            }
            writer.Put(userId);
            writer.Put(userName);
            writer.Put(userEndPoint);
            writer.Put(userRandom);
            writer.Put(userPublicKey);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            secret = reader.GetString();
            selectionMask = BeatmapLevelSelectionMask.Deserialize(reader, version); // versioning done here
            if (version < 4)
            {
                // The bool maps back to Hidden or Public, and every other setting takes a fixed
                // value. A policy that is neither Public nor Hidden therefore comes back as Hidden
                // after a round trip.
                configuration = new GameplayServerConfiguration(5, reader.GetBool() ? DiscoveryPolicy.Hidden : DiscoveryPolicy.Public, InvitePolicy.AnyoneCanInvite, GameplayServerMode.Countdown, SongSelectionMode.Vote, GameplayServerControlSettings.None);
            }
            userId = reader.GetString();
            userName = reader.GetString();
            userEndPoint = reader.GetNetEndPoint()!;
            userRandom.Deserialize(reader);
            userPublicKey.Deserialize(reader);
        }

        /// <summary>
        /// Fills a pooled instance and returns it, so obtaining, filling and sending can be
        /// chained.
        /// </summary>
        public CreateMatchmakingServerRequest Init(string secret, BeatmapLevelSelectionMask selectionMask, GameplayServerConfiguration configuration, string userId, string userName, IPEndPoint userEndPoint, byte[] userRandom, byte[] userPublicKey)
        {
            this.secret = secret;
            this.selectionMask = selectionMask;
            this.configuration = configuration;
            this.userId = userId;
            this.userName = userName;
            this.userEndPoint = userEndPoint;
            this.userRandom.data = userRandom;
            this.userPublicKey.data = userPublicKey;

            return this;
        }

        /// <summary>
        /// Runs the version 3 code with version 4, which skips the bool block, and then appends the
        /// full configuration after the public key. The two versions differ both in where the
        /// configuration sits and in how much of it is sent.
        /// </summary>
        private class V4 : CreateMatchmakingServerRequest
        {
            protected override uint version => 4;

            public override void Serialize(NetDataWriter writer)
            {
                base.Serialize(writer);
                configuration.Serialize(writer);
            }

            public override void Deserialize(NetDataReader reader)
            {
                base.Deserialize(reader);
                configuration = GameplayServerConfiguration.Deserialize(reader);
            }
        }
    }
}
