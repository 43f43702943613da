// Stand-in for the game's BGNet library: the unconnected-message base types and the packet
// serializer that maps a message-type enum to message classes. Plain code written from the
// callers in src/MasterServer, not the game's implementation.
using System;
using System.Collections.Generic;
using LiteNetLib.Utils;

namespace BGNet.Core.Messages
{
    /// <summary>Who sent an incoming message.</summary>
    public enum MessageOrigin { MasterServer, User, DedicatedServer }

    public interface IUnconnectedMessage : IPoolablePacket { }

    public interface IUnconnectedUnreliableMessage : IUnconnectedMessage { }

    public interface IUnconnectedAuthenticateRequest : IUnconnectedMessage { }

    public interface IUnconnectedAuthenticateResponse : IUnconnectedMessage
    {
        bool isAuthenticated { get; }
    }

    /// <summary>A request that expects a response; the id pairs the two.</summary>
    public abstract class BaseReliableRequest : IUnconnectedMessage
    {
        public uint requestId { get; set; }

        public virtual void Serialize(NetDataWriter writer) => writer.Put(requestId);

        public virtual void Deserialize(NetDataReader reader) => requestId = reader.GetUInt();

        public abstract void Release();
    }

    /// <summary>A reply; <see cref="responseId"/> is the id of the request it answers.</summary>
    public abstract class BaseReliableResponse : IUnconnectedMessage
    {
        public uint requestId { get; set; }
        public uint responseId { get; set; }

        public virtual byte resultCode => 0;
        public virtual string resultCodeString => resultCode.ToString();

        public virtual void Serialize(NetDataWriter writer)
        {
            writer.Put(requestId);
            writer.Put(responseId);
        }

        public virtual void Deserialize(NetDataReader reader)
        {
            requestId = reader.GetUInt();
            responseId = reader.GetUInt();
        }

        public abstract void Release();
    }

    /// <summary>Confirms that the message with <see cref="responseId"/> arrived.</summary>
    public abstract class BaseAcknowledgeMessage : IUnconnectedMessage
    {
        public uint responseId { get; set; }

        public virtual void Serialize(NetDataWriter writer) => writer.Put(responseId);

        public virtual void Deserialize(NetDataReader reader) => responseId = reader.GetUInt();

        public abstract void Release();
    }

    /// <summary>One slice of a message too large for one datagram.</summary>
    public abstract class BaseMultipartMessage : IUnconnectedMessage
    {
        public uint multipartMessageId { get; set; }
        public uint offset { get; set; }
        public uint totalLength { get; set; }
        public readonly ByteArrayNetSerializable data = new ByteArrayNetSerializable("data", 0, 384);

        public virtual void Serialize(NetDataWriter writer)
        {
            writer.Put(multipartMessageId);
            writer.PutVarUInt(offset);
            writer.PutVarUInt(totalLength);
            data.Serialize(writer);
        }

        public virtual void Deserialize(NetDataReader reader)
        {
            multipartMessageId = reader.GetUInt();
            offset = reader.GetVarUInt();
            totalLength = reader.GetVarUInt();
            data.Deserialize(reader);
        }

        public abstract void Release();
    }

    public interface INetworkPacketSerializer<TData>
    {
        void SerializePacket(NetDataWriter writer, INetSerializable packet);
        bool ProcessMessage(NetDataReader reader, TData data);
    }

    /// <summary>
    /// Writes a message as its type id (varuint) and body, and reads one back into a pooled
    /// instance that is passed to the callback registered for that id.
    /// </summary>
    public class NetworkPacketSerializer<TType, TData> : INetworkPacketSerializer<TData> where TType : struct, Enum
    {
        private readonly Dictionary<Type, uint> _typeIds = new Dictionary<Type, uint>();
        private readonly Dictionary<uint, Action<NetDataReader, TData>> _readers = new Dictionary<uint, Action<NetDataReader, TData>>();

        public void RegisterCallback<T>(TType messageType, Action<T, TData> callback, Func<T> obtain) where T : INetSerializable
        {
            uint id = Convert.ToUInt32(messageType);
            _typeIds[typeof(T)] = id;
            _readers[id] = (reader, data) =>
            {
                T packet = obtain();
                packet.Deserialize(reader);
                callback(packet, data);
            };
        }

        public void SerializePacket(NetDataWriter writer, INetSerializable packet)
        {
            // Pools may hand out a subclass (a newer wire layout), so look up the base types too.
            for (Type type = packet.GetType(); type != null; type = type.BaseType)
            {
                if (_typeIds.TryGetValue(type, out uint id))
                {
                    writer.PutVarUInt(id);
                    packet.Serialize(writer);
                    return;
                }
            }
            throw new ArgumentException($"{packet.GetType().Name} is not registered with this serializer");
        }

        /// <summary>Returns false when the type id is not registered.</summary>
        public bool ProcessMessage(NetDataReader reader, TData data)
        {
            if (!_readers.TryGetValue(reader.GetVarUInt(), out var read))
                return false;
            read(reader, data);
            return true;
        }
    }
}
