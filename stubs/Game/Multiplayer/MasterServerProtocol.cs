// Stand-in for the game's master-server protocol glue that the message files in
// src/MasterServer expect beside them: the user message-type ids, the direction marker
// interfaces, the master-server reliable request/response bases and the public-server entry.
// Plain code written from the callers, not the game's.
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    /// <summary>Type ids inside serializer 1 (user messages); both ends must agree.</summary>
    public enum UserMasterServerMessageType
    {
        AuthenticateUserRequest = 0, AuthenticateUserResponse = 1,
        ConnectToServerRequest = 2, ConnectToServerResponse = 3,
        GetPublicServersRequest = 4, GetPublicServersResponse = 5,
        MessageReceivedAcknowledge = 6, MultipartMessage = 7, SessionKeepaliveMessage = 8
    }

    public interface IUserMasterServerMessage { }
    public interface IUserMasterServerClientToServerMessage : IUserMasterServerMessage { }
    public interface IUserMasterServerServerToClientMessage : IUserMasterServerMessage { }

    // Hosted-room and dedicated-server messages: not routed through the user serializer.
    public interface IUserClientToServerMessage { }
    public interface IUserServerToClientMessage { }
    public interface IDedicatedServerClientToServerMessage { }
    public interface IDedicatedServerServerToClientMessage { }

    public abstract class BaseMasterServerReliableRequest : BaseReliableRequest { }

    public abstract class BaseMasterServerReliableResponse : BaseReliableResponse { }

    /// <summary>One entry of a public-server listing.</summary>
    public readonly struct PublicServerInfo
    {
        public readonly string code;
        public readonly int currentPlayerCount;

        public PublicServerInfo(string code, int currentPlayerCount)
        {
            this.code = code;
            this.currentPlayerCount = currentPlayerCount;
        }

        public void Serialize(NetDataWriter writer)
        {
            writer.Put(code);
            writer.PutVarInt(currentPlayerCount);
        }

        public static PublicServerInfo Deserialize(NetDataReader reader) =>
            new PublicServerInfo(reader.GetString(), reader.GetVarInt());
    }
}
