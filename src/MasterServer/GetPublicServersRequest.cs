/*
 * Asks the master server for a page of public servers. offset and count pick the page, and the
 * level mask and configuration filter it. The user id and name are set separately through
 * WithUserIdAndName and are written first after the base fields. Unlike the connect messages, this
 * one serializes the mask with version 0 on both sides.
 */
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class GetPublicServersRequest : BaseReliableRequest, IUserMasterServerClientToServerMessage
    {
        public int offset;
        public int count;
        public BeatmapLevelSelectionMask selectionMask;
        public GameplayServerConfiguration configuration;

        public static PacketPool<GetPublicServersRequest> pool => ThreadStaticPacketPool<GetPublicServersRequest>.pool;

        public string userId { get; private set; }

        public string userName { get; private set; }
        
        public GetPublicServersRequest WithUserIdAndName((string, string) idPair)
        {
            userId = idPair.Item1;
            userName = idPair.Item2;
            return this;
        }

        public GetPublicServersRequest Init(
            int offset, int count,
            BeatmapLevelSelectionMask selectionMask,
            GameplayServerConfiguration configuration)
        {
            this.offset = offset;
            this.count = count;
            this.selectionMask = selectionMask;
            this.configuration = configuration;
            
            return this;
        }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put(userId);
            writer.Put(userName);
            // offset and count are written as variable-length integers and read back with the
            // matching GetVarInt. Changing the encoding on one side alone would misalign every
            // later field.
            writer.PutVarInt(offset);
            writer.PutVarInt(count);
            selectionMask.Serialize(writer, 0);
            configuration.Serialize(writer);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            userId = reader.GetString();
            userName = reader.GetString();
            offset = reader.GetVarInt();
            count = reader.GetVarInt();
            selectionMask = BeatmapLevelSelectionMask.Deserialize(reader, 0);
            configuration = GameplayServerConfiguration.Deserialize(reader);
        }

        /// <summary>
        /// Release does not reset offset, count or the user fields. The next Init and
        /// WithUserIdAndName calls overwrite them.
        /// </summary>
        public override void Release()
        {
            pool.Release(this);
        }
    }
}
