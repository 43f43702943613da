/*
 * Sends the status of a user-hosted server: its name, the owner's id and name, the secret, the
 * password, the player count, the level selection mask, random bytes, a public key and a gameplay
 * configuration. The version property sets the layout. At version 3 the base class writes only the
 * configuration's player limit, discovery policy and invite policy, placed before the selection
 * mask. The nested V4 subclass skips those three and appends the whole configuration after the
 * public key. The selection mask receives the same version and handles its own differences.
 * Instances come from a versioned pool, are filled by Init, and have their byte buffers cleared by
 * Release.
 */
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class UserServerStatusUpdateRequest : BaseMasterServerReliableRequest, IUserClientToServerMessage
    {
        public static IVersionedPacketPool<UserServerStatusUpdateRequest> pool => VersionedThreadStaticPacketPool<UserServerStatusUpdateRequest, V4>.pool;
        protected virtual uint version => 3;

        public string serverName = null!;
        /// <summary>
        /// userId and userName have private setters, so in this class only Init and Deserialize set
        /// them.
        /// </summary>
        public string userId { get; private set; } = null!;
        public string userName { get; private set; } = null!;
        public string secret = null!;
        public string password = null!;
        public int currentPlayerCount;
        public BeatmapLevelSelectionMask selectionMask;
        public GameplayServerConfiguration configuration;

        public readonly ByteArrayNetSerializable random = new ByteArrayNetSerializable("random", 32);
        public readonly ByteArrayNetSerializable publicKey = new ByteArrayNetSerializable("publicKey", 0, 256);

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put(serverName);
            writer.Put(userId);
            writer.Put(userName);
            writer.Put(secret);
            writer.Put(password);
            writer.PutVarInt(currentPlayerCount);
            // Version 3 sends three configuration members one by one: the limit as a signed varint
            // and the two policies as single bytes.
            if (version < 4)
            {
                writer.PutVarInt(configuration.maxPlayerCount);
                writer.Put((byte)configuration.discoveryPolicy);
                writer.Put((byte)configuration.invitePolicy);
            }
            selectionMask.Serialize(writer, version); // versioning done here
            random.Serialize(writer);
            publicKey.Serialize(writer);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            serverName = reader.GetString();
            userId = reader.GetString();
            userName = reader.GetString();
            secret = reader.GetString();
            password = reader.GetString();
            currentPlayerCount = reader.GetVarInt();
            if (version < 4)
            {
                // The remaining settings are not on the wire at version 3 and take fixed values.
                // The reads inside the constructor call run left to right, which matches the write
                // order of limit, discovery policy and invite policy.
                configuration = new GameplayServerConfiguration(reader.GetVarInt(), (DiscoveryPolicy)reader.GetByte(), (InvitePolicy)reader.GetByte(), GameplayServerMode.Managed, SongSelectionMode.OwnerPicks, GameplayServerControlSettings.All);
            }
            selectionMask = BeatmapLevelSelectionMask.Deserialize(reader, version); // versioning done here
            random.Deserialize(reader);
            publicKey.Deserialize(reader);
        }

        public override void Release()
        {
            random.Clear();
            publicKey.Clear();
            pool.Release(this);
        }

        public UserServerStatusUpdateRequest Init(string serverName, string userId, string userName, string secret, string password, byte[] random, byte[] publicKey, int currentPlayerCount, BeatmapLevelSelectionMask selectionMask, GameplayServerConfiguration configuration)
        {
            this.serverName = serverName;
            this.userId = userId;
            this.userName = userName;
            this.secret = secret;
            this.password = password;
            this.currentPlayerCount = currentPlayerCount;
            this.selectionMask = selectionMask;
            this.configuration = configuration;
            this.random.data = random;
            this.publicKey.data = publicKey;
            return this;
        }

        /// <summary>
        /// The version 4 layout is everything the version 3 code writes except the three
        /// configuration values, followed by the full configuration at the end.
        /// </summary>
        private class V4 : UserServerStatusUpdateRequest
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
