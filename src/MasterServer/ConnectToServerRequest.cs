/*
 * Asks to connect to a game server. To the base fields it adds a level selection mask, an optional
 * secret and code, and a gameplay configuration. The mask is written with the number from the
 * overridable version property, 4 here, so a subclass that overrides version changes the mask's
 * wire format for both Serialize and Deserialize. Release clears the base's byte arrays before
 * returning the object to the pool.
 */
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class ConnectToServerRequest : BaseConnectToServerRequest
    {
        public static IPacketPool<ConnectToServerRequest> pool => ThreadStaticPacketPool<ConnectToServerRequest>.pool;
        public BeatmapLevelSelectionMask selectionMask;
        public string secret;
        public string code;
        /// <summary>
        /// Serialize and Deserialize both read this value, so sender and receiver must agree on it.
        /// </summary>
        protected virtual uint version => 4;
        public GameplayServerConfiguration configuration;

        public ConnectToServerRequest Init(BeatmapLevelSelectionMask selectionMask,
            GameplayServerConfiguration configuration, string secret = null, string code = null)
        {
            this.selectionMask = selectionMask;
            this.secret = secret;
            this.code = code;
            this.configuration = configuration;

            return this;
        }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            selectionMask.Serialize(writer, version);
            writer.Put(secret);
            writer.Put(code);
            configuration.Serialize(writer);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            selectionMask = BeatmapLevelSelectionMask.Deserialize(reader, version);
            secret = reader.GetString();
            code = reader.GetString();
            configuration = GameplayServerConfiguration.Deserialize(reader);
        }

        public override void Release()
        {
            base.Release();
            pool.Release(this);
        }
    }
}
