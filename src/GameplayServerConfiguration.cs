/*
 * Holds a gameplay server's settings as an immutable value. The value can be built from JSON
 * through the attributed constructor and sent over the network with LiteNetLib. Serialize writes
 * the six fields as variable-length integers, and Deserialize reads them back in the same order,
 * so the two methods must change together. Equality and hashing cover the same six fields.
 */
using System;
using LiteNetLib.Utils;
using Newtonsoft.Json;

internal readonly struct GameplayServerConfiguration : INetImmutableSerializable<GameplayServerConfiguration>, IEquatable<GameplayServerConfiguration>
{
    [JsonProperty("max_player_count")]
    public readonly int maxPlayerCount;
    [JsonProperty("discovery_policy")]
    public readonly DiscoveryPolicy discoveryPolicy;
    [JsonProperty("invite_policy")]
    public readonly InvitePolicy invitePolicy;
    [JsonProperty("gameplay_server_mode")]
    public readonly GameplayServerMode gameplayServerMode;
    [JsonProperty("song_selection_mode")]
    public readonly SongSelectionMode songSelectionMode;
    [JsonProperty("gameplay_server_control_settings")]
    public readonly GameplayServerControlSettings gameplayServerControlSettings;

    /// <summary>
    /// Json.NET builds the struct through this constructor, because the readonly fields cannot be
    /// assigned after construction.
    /// </summary>
    [JsonConstructor]
    public GameplayServerConfiguration(
        int maxPlayerCount,
        DiscoveryPolicy discoveryPolicy,
        InvitePolicy invitePolicy,
        GameplayServerMode gameplayServerMode,
        SongSelectionMode songSelectionMode,
        GameplayServerControlSettings gameplayServerControlSettings)
    {
        this.maxPlayerCount = maxPlayerCount;
        this.discoveryPolicy = discoveryPolicy;
        this.invitePolicy = invitePolicy;
        this.gameplayServerMode = gameplayServerMode;
        this.songSelectionMode = songSelectionMode;
        this.gameplayServerControlSettings = gameplayServerControlSettings;
    }

    /// <summary>
    /// The value is taken by reference through in, so comparing does not copy the struct. The other
    /// Equals overloads and both operators all route here.
    /// </summary>
    public bool Equals(in GameplayServerConfiguration other)
    {
        return maxPlayerCount == other.maxPlayerCount && discoveryPolicy == other.discoveryPolicy && invitePolicy == other.invitePolicy && gameplayServerMode == other.gameplayServerMode && songSelectionMode == other.songSelectionMode && gameplayServerControlSettings == other.gameplayServerControlSettings;
    }

    public bool Equals(GameplayServerConfiguration other)
    {
        return Equals(in other);
    }

    public override bool Equals(object obj)
    {
        if (!(obj is GameplayServerConfiguration other))
        {
            return false;
        }
        return Equals(in other);
    }

    public override int GetHashCode()
    {
        // Mixes the fields by repeated multiply-by-397 and XOR. With maxPlayerCount 2 and every
        // enum at 0, the result is 2 times 397 to the fifth power, which wraps around in the
        // default unchecked context.
        return ((((maxPlayerCount * 397 ^ (byte)discoveryPolicy) * 397 ^ (int)invitePolicy) * 397 ^ (int)gameplayServerMode) * 397 ^ (int)songSelectionMode) * 397 ^ (int)gameplayServerControlSettings;
    }

    public static bool operator ==(in GameplayServerConfiguration a, in GameplayServerConfiguration b)
    {
        return a.Equals(in b);
    }

    public static bool operator !=(in GameplayServerConfiguration a, in GameplayServerConfiguration b)
    {
        return !a.Equals(in b);
    }

    public void Serialize(NetDataWriter writer)
    {
        writer.PutVarInt(maxPlayerCount);
        // discoveryPolicy is narrowed to a byte here, in Deserialize and in GetHashCode, so only
        // its low eight bits are written and read back.
        writer.PutVarInt((byte)discoveryPolicy);
        writer.PutVarInt((int)invitePolicy);
        writer.PutVarInt((int)gameplayServerMode);
        writer.PutVarInt((int)songSelectionMode);
        writer.PutVarInt((int)gameplayServerControlSettings);
    }

    /// <summary>
    /// The instance's own fields play no part; the result comes only from what the reader holds.
    /// </summary>
    public GameplayServerConfiguration CreateFromSerializedData(NetDataReader reader)
    {
        return Deserialize(reader);
    }

    public static GameplayServerConfiguration Deserialize(NetDataReader reader)
    {
        // Arguments are evaluated left to right, so each GetVarInt call consumes the next field in
        // the order Serialize wrote them.
        return new GameplayServerConfiguration(reader.GetVarInt(), (DiscoveryPolicy)(byte)reader.GetVarInt(), (InvitePolicy)reader.GetVarInt(), (GameplayServerMode)reader.GetVarInt(), (SongSelectionMode)reader.GetVarInt(), (GameplayServerControlSettings)reader.GetVarInt());
    }

    /// <summary>
    /// Returns a new value with only maxPlayerCount replaced, since the fields cannot be changed in
    /// place.
    /// </summary>
    public GameplayServerConfiguration WithMaxPlayerCount(int maxPlayerCount)
    {
        return new GameplayServerConfiguration(maxPlayerCount, discoveryPolicy, invitePolicy, gameplayServerMode, songSelectionMode, gameplayServerControlSettings);
    }
}
