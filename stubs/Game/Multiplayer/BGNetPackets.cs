// Stand-in for the game's BGNet library: packet pools, the length-checked byte-array field,
// the immutable-serialization interfaces and the variable-length integer helpers that the
// multiplayer fragment in src/MasterServer uses. Global namespace because the message files
// import only LiteNetLib.Utils. Written from the callers; plain, not the game's code.
using System;
using System.Collections.Generic;
using System.Net;
using LiteNetLib.Utils;

/// <summary>A message that can be serialized and handed back to the pool it came from.</summary>
public interface IPoolablePacket : INetSerializable
{
    void Release();
}

public interface IPacketPool<T> where T : IPoolablePacket
{
    T Obtain();
    void Release(T packet);
}

/// <summary>Keeps released packets for reuse. Not thread-safe: use one pool per thread.</summary>
public class PacketPool<T> : IPacketPool<T> where T : IPoolablePacket, new()
{
    private readonly Stack<T> _free = new Stack<T>();

    public T Obtain() => _free.Count > 0 ? _free.Pop() : new T();

    public void Release(T packet)
    {
        if (packet != null)
            _free.Push(packet);
    }
}

public interface IVersionedPacketPool<T> where T : IPoolablePacket
{
    T Obtain();
    void Release(T packet);
}

/// <summary>
/// Pool for a message with two wire layouts: it hands out <typeparamref name="T2"/>, the newer
/// layout, and takes back instances of either type.
/// </summary>
public class VersionedPacketPool<T, T2> : IVersionedPacketPool<T> where T : IPoolablePacket, new() where T2 : T, new()
{
    private readonly PacketPool<T2> _current = new PacketPool<T2>();
    private readonly PacketPool<T> _older = new PacketPool<T>();

    public VersionedPacketPool(uint protocolVersion)
    {
        this.protocolVersion = protocolVersion;
    }

    /// <summary>The protocol version the pool was made for.</summary>
    public uint protocolVersion { get; }

    public T Obtain() => _current.Obtain();

    public void Release(T packet)
    {
        if (packet is T2 current)
            _current.Release(current);
        else
            _older.Release(packet);
    }
}

/// <summary>
/// A byte-array field of a message, written as a varuint length and the bytes. Both ends check
/// the length against the limits given at construction; null is sent as zero bytes.
/// </summary>
public class ByteArrayNetSerializable : INetSerializable
{
    private readonly string _name;
    private readonly int _minLength;
    private readonly int _maxLength;

    public ByteArrayNetSerializable(string name, int length) : this(name, length, length) { }

    public ByteArrayNetSerializable(string name, int minLength, int maxLength)
    {
        _name = name;
        _minLength = minLength;
        _maxLength = maxLength;
    }

    public byte[] data { get; set; }

    /// <summary>Drops the reference; an array handed out earlier is left untouched.</summary>
    public void Clear() => data = null;

    public void Serialize(NetDataWriter writer)
    {
        int length = data?.Length ?? 0;
        CheckLength(length);
        writer.PutVarUInt((uint)length);
        if (length > 0)
            writer.Put(data, 0, length);
    }

    public void Deserialize(NetDataReader reader)
    {
        uint length = reader.GetVarUInt();
        CheckLength(length > int.MaxValue ? -1 : (int)length);
        var bytes = new byte[length];
        reader.GetBytes(bytes, (int)length);
        data = bytes;
    }

    private void CheckLength(int length)
    {
        if (length < _minLength || length > _maxLength)
            throw new FormatException($"{_name}: length {length} is outside {_minLength}..{_maxLength}");
    }

    public static implicit operator byte[](ByteArrayNetSerializable field) => field?.data;
}

/// <summary>A value type that is read back as a new value rather than filled in place.</summary>
public interface INetImmutableSerializable<T>
{
    void Serialize(NetDataWriter writer);
    T CreateFromSerializedData(NetDataReader reader);
}

public interface IEquatableByReference<T>
{
    bool Equals(in T other);
}

namespace LiteNetLib.Utils
{
    /// <summary>
    /// Variable-length integers: 7 bits a byte, low bits first, high bit set while more follow.
    /// Signed values are zigzag-encoded so small negatives stay short.
    /// </summary>
    public static class BGNetVarIntExtensions
    {
        public static void PutVarUInt(this NetDataWriter writer, uint value)
        {
            while (value >= 0x80)
            {
                writer.Put((byte)(value | 0x80));
                value >>= 7;
            }
            writer.Put((byte)value);
        }

        public static void PutVarInt(this NetDataWriter writer, int value) =>
            writer.PutVarUInt((uint)((value << 1) ^ (value >> 31)));

        public static uint GetVarUInt(this NetDataReader reader)
        {
            uint value = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = reader.GetByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return value;
            }
            throw new FormatException("VarUInt is longer than 5 bytes");
        }

        public static int GetVarInt(this NetDataReader reader)
        {
            uint raw = reader.GetVarUInt();
            return (int)(raw >> 1) ^ -(int)(raw & 1);
        }

        /// <summary>Reads an endpoint written with <c>NetDataWriter.Put(IPEndPoint)</c>.</summary>
        public static IPEndPoint GetNetEndPoint(this NetDataReader reader) => reader.GetIPEndPoint();
    }
}
