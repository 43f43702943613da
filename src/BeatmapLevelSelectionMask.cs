/*
 * Holds the difficulty, modifier and song pack masks used to select levels, with value equality,
 * JSON property names and a compact network form.
 */
using LiteNetLib.Utils;
using Newtonsoft.Json;
using System;

internal readonly partial struct BeatmapLevelSelectionMask : IEquatable<BeatmapLevelSelectionMask>
{
    [JsonProperty("difficulties")]
    public readonly BeatmapDifficultyMask difficulties;
    [JsonProperty("modifiers")]
    public readonly GameplayModifierMask modifiers;
    [JsonProperty("song_packs")]
    public readonly SongPackMask songPacks;

    [JsonConstructor]
    public BeatmapLevelSelectionMask(BeatmapDifficultyMask difficulties, GameplayModifierMask modifiers, SongPackMask songPacks)
    {
        this.difficulties = difficulties;
        this.modifiers = modifiers;
        this.songPacks = songPacks;
    }

    #region Equality

    /// <summary>
    /// Both Equals overloads compare all three masks through the == operator.
    /// </summary>
    public bool Equals(BeatmapLevelSelectionMask other) => this == other;

    public override bool Equals(object obj)
    {
        if (obj is BeatmapLevelSelectionMask other)
            return Equals(other);
        return false;
    }

    /// <summary>
    /// Shifts modifiers left by five and ORs in difficulties, then XORs in the song pack hash. For
    /// example, modifiers 1 and difficulties 3 give 32 | 3 = 35 before the XOR.
    /// </summary>
    public override int GetHashCode() => ((ushort)modifiers << 5 | (int)difficulties) ^ songPacks.GetHashCode();


    /// <summary>
    /// Writes one byte, then a four-byte uint, then the song pack mask's own form, and Deserialize
    /// must read them in that same order.
    /// </summary>
    public void Serialize(NetDataWriter writer, uint version = 0)
    {
        writer.Put((byte)difficulties);
        writer.Put((uint)modifiers);
        songPacks.Serialize(writer);
    }

    public static BeatmapLevelSelectionMask Deserialize(NetDataReader reader, uint version = 0)
    {
        // Modifiers are read as a uint and narrowed to ushort, so only their low 16 bits are kept.
        return new BeatmapLevelSelectionMask((BeatmapDifficultyMask)reader.GetByte(), (GameplayModifierMask)(ushort)reader.GetUInt(), SongPackMask.Deserialize(reader));
    }

    public static bool operator ==(BeatmapLevelSelectionMask l, BeatmapLevelSelectionMask r) => l.difficulties == r.difficulties && l.modifiers == r.modifiers && l.songPacks == r.songPacks;

    public static bool operator !=(BeatmapLevelSelectionMask l, BeatmapLevelSelectionMask r) => l.difficulties != r.difficulties || l.modifiers != r.modifiers || l.songPacks != r.songPacks;


    #endregion
}
