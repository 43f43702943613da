// Stand-in for the Beat Saber game assembly's multiplayer lobby types (masks, policies, modes,
// failure reasons, the authentication token and a few service interfaces) that the multiplayer
// fragment in src uses. Global namespace, as its callers expect. Only the members the callers
// use; plain code, not the game's.
using System;
using System.Threading.Tasks;
using LiteNetLib.Utils;

/// <summary>One bit per difficulty; fits in 5 bits.</summary>
[Flags]
public enum BeatmapDifficultyMask : byte { Easy = 1, Normal = 2, Hard = 4, Expert = 8, ExpertPlus = 16, All = Easy | Normal | Hard | Expert | ExpertPlus }

[Flags]
public enum GameplayModifierMask : ushort { None = 0 }

/// <summary>A set of song packs, one bit per pack index (0..63).</summary>
public readonly struct SongPackMask : IEquatable<SongPackMask>
{
    private readonly ulong _bits;

    public SongPackMask(ulong bits)
    {
        _bits = bits;
    }

    public void Serialize(NetDataWriter writer) => writer.Put(_bits);

    public static SongPackMask Deserialize(NetDataReader reader) => new SongPackMask(reader.GetULong());

    public bool Equals(SongPackMask other) => _bits == other._bits;
    public override bool Equals(object obj) => obj is SongPackMask other && Equals(other);
    public override int GetHashCode() => _bits.GetHashCode();
    public static bool operator ==(SongPackMask a, SongPackMask b) => a._bits == b._bits;
    public static bool operator !=(SongPackMask a, SongPackMask b) => a._bits != b._bits;
}

public enum DiscoveryPolicy : byte { Hidden = 0, Public = 1 }

public enum InvitePolicy : byte { AnyoneCanInvite = 0 }

public enum GameplayServerMode { Countdown, Managed, QuickStartOneSong }

public enum SongSelectionMode { Vote, OwnerPicks }

[Flags]
public enum GameplayServerControlSettings { None = 0, All = ~None }

/// <summary>State of a dedicated server's room; sent as a varuint.</summary>
public enum GameStateType { None = 0 }

public enum ConnectionFailedReason
{
    Unknown, ServerDoesNotExist, InvalidPassword, VersionMismatch, ServerAtCapacity,
    MultiplayerApiUnreachable, ConnectionCanceled, AuthenticationFailed, CertificateValidationFailed, NetworkNotConnected
}

/// <summary>The platform login the master server checks.</summary>
public readonly struct AuthenticationToken
{
    public readonly string platform;
    public readonly string userId;
    public readonly string userName;
    public readonly string sessionToken;

    public AuthenticationToken(string platform, string userId, string userName, string sessionToken)
    {
        this.platform = platform;
        this.userId = userId;
        this.userName = userName;
        this.sessionToken = sessionToken;
    }

    public void Serialize(NetDataWriter writer)
    {
        writer.Put(platform);
        writer.Put(userId);
        writer.Put(userName);
        writer.Put(sessionToken);
    }

    public static AuthenticationToken Deserialize(NetDataReader reader) =>
        new AuthenticationToken(reader.GetString(), reader.GetString(), reader.GetString(), reader.GetString());
}

public interface IAuthenticationTokenProvider
{
    Task<AuthenticationToken> GetAuthenticationToken();
    string hashedUserId { get; }
    string userName { get; }
}

/// <summary>Writes and checks the payload of a connection request to a game server.</summary>
public interface IConnectionRequestHandler
{
    void GetConnectionMessage(NetDataWriter writer, string userId, string userName, bool isConnectionOwner);
    bool ValidateConnectionMessage(NetDataReader reader, out string userId, out string userName, out bool isConnectionOwner);
}

public interface IMultiplayerSessionManager { }

public interface IServerBeatmapProvider { }
