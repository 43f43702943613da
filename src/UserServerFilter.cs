/*
 * Describes which user-hosted servers a listing should show. Three include switches cover
 * password-protected, empty and full servers, and four optional filters cover name prefix,
 * difficulty mask, modifier mask and song pack mask, each enabled by its own flag. The With
 * methods return changed copies, and each Includes method tests one property of a server against
 * the filter. Serialize packs all seven flags into one byte and then writes the name and the three
 * masks, and Deserialize reads that layout back through the constructor.
 */
using System;
using LiteNetLib.Utils;

// Must be immutable
internal struct UserServerFilter : IEquatableByReference<UserServerFilter>, IEquatable<UserServerFilter>, INetImmutableSerializable<UserServerFilter>
{
    public readonly bool includePasswordProtected;
    public readonly bool includeEmpty;
    public readonly bool includeFull;

    public readonly bool filterNames;
    public readonly string? nameFilter;

    public readonly bool filterDifficulties;
    public readonly BeatmapDifficultyMask difficultyFilter;

    public readonly bool filterModifiers;
    public readonly GameplayModifierMask modifierFilter;

    public readonly bool filterSongPacks;
    public readonly SongPackMask songPackFilter;

    public UserServerFilter(
        bool includePasswordProtected,
        bool includeEmpty,
        bool includeFull,
        bool filterNames,
        string? nameFilter,
        bool filterDifficulties,
        BeatmapDifficultyMask difficultyFilter,
        bool filterModifiers,
        GameplayModifierMask modifierFilter,
        bool filterSongPacks,
        SongPackMask songPackFilter
    )
    {
        this.includePasswordProtected = includePasswordProtected;
        this.includeEmpty = includeEmpty;
        this.includeFull = includeFull;
        this.filterNames = filterNames;
        // Lowercased here with ToLowerInvariant so IncludesServerName can compare with a plain prefix
        // check. IncludesServerName's callers must still pass server names already lowercased.
        this.nameFilter = nameFilter?.ToLowerInvariant();
        this.filterDifficulties = filterDifficulties;
        this.difficultyFilter = difficultyFilter;
        this.filterModifiers = filterModifiers;
        this.modifierFilter = modifierFilter;
        this.filterSongPacks = filterSongPacks;
        this.songPackFilter = songPackFilter;
    }

    /// <summary>
    /// default sets every flag to false. This filter therefore leaves out password-protected, empty
    /// and full servers and applies none of the four optional filters.
    /// </summary>
    public static UserServerFilter defaultFilter => default;

    /// <summary>
    /// The flags must match exactly, but a mask or the name is compared only when its flag is on.
    /// For example, two filters with filterDifficulties false and different difficultyFilter values
    /// are equal.
    /// </summary>
    public bool Equals(in UserServerFilter other)
    {
        return includePasswordProtected == other.includePasswordProtected &&
               includeEmpty == other.includeEmpty &&
               includeFull == other.includeFull &&
               filterNames == other.filterNames &&
               filterDifficulties == other.filterDifficulties &&
               (!filterDifficulties || difficultyFilter == other.difficultyFilter) &&
               filterModifiers == other.filterModifiers &&
               (!filterModifiers || modifierFilter == other.modifierFilter) &&
               filterSongPacks == other.filterSongPacks &&
               (!filterSongPacks || songPackFilter == other.songPackFilter) &&
               (!filterNames || nameFilter == other.nameFilter);
    }

    public bool Equals(UserServerFilter other) => Equals(in other);

    public override bool Equals(object? obj) => obj is UserServerFilter other && Equals(in other);

    public override int GetHashCode() => base.GetHashCode();

    public void Serialize(NetDataWriter writer)
    {
        // The bit layout from low to high is password-protected, empty, full, names, difficulties,
        // modifiers, song packs; bit 7 stays zero. For example, includeEmpty and filterNames set
        // give 0b0000_1010, which is 10.
        var flags = (byte)0;
        flags |= (byte)(includePasswordProtected ? (1 << 0) : 0);
        flags |= (byte)(includeEmpty ? (1 << 1) : 0);
        flags |= (byte)(includeFull ? (1 << 2) : 0);
        flags |= (byte)(filterNames ? (1 << 3) : 0);
        flags |= (byte)(filterDifficulties ? (1 << 4) : 0);
        flags |= (byte)(filterModifiers ? (1 << 5) : 0);
        flags |= (byte)(filterSongPacks ? (1 << 6) : 0);

        writer.Put(flags);
        writer.Put(nameFilter); // allow null
        // The difficulty mask goes as one byte and the modifier mask as two, and Deserialize reads
        // them with GetByte and GetUShort.
        writer.Put((byte)difficultyFilter);
        writer.Put((ushort)modifierFilter);
        songPackFilter.Serialize(writer);
    }

    public static UserServerFilter Deserialize(NetDataReader reader)
    {
        var flags = reader.GetByte();

        // Named arguments are still evaluated in the order written, so the reads come as name,
        // difficulty, modifiers, song packs, matching Serialize. The name passes through the
        // constructor and is lowercased there.
        return new UserServerFilter(
            includePasswordProtected: (flags & (1 << 0)) != 0,
            includeEmpty: (flags & (1 << 1)) != 0,
            includeFull: (flags & (1 << 2)) != 0,
            filterNames: (flags & (1 << 3)) != 0,
            nameFilter: reader.GetString(),
            filterDifficulties: (flags & (1 << 4)) != 0,
            difficultyFilter: (BeatmapDifficultyMask)reader.GetByte(),
            filterModifiers: (flags & (1 << 5)) != 0,
            modifierFilter: (GameplayModifierMask)reader.GetUShort(),
            filterSongPacks: (flags & (1 << 6)) != 0,
            songPackFilter: SongPackMask.Deserialize(reader)
        );
    }

    /// <summary>
    /// The instance entry point for INetImmutableSerializable. It ignores the current value and
    /// returns a fresh one from the static Deserialize.
    /// </summary>
    public UserServerFilter CreateFromSerializedData(NetDataReader reader) => Deserialize(reader);

    public bool IncludesServerName(string? lowerInvariantName)
    {
        // With the name filter on, a null server name never matches, and a null filter matches any
        // non-null name because every string starts with the empty string. For example, the filter
        // "ab" includes "abc" and excludes "xab".
        return !filterNames || lowerInvariantName?.StartsWith(nameFilter ?? string.Empty) == true;
    }

    public bool IncludesPassword(string? password)
    {
        // When password-protected servers are excluded, only a null or empty password passes.
        if (includePasswordProtected) return true;
        return string.IsNullOrEmpty(password);
    }

    public bool IncludesPlayerCount(int currentPlayerCount, int maxPlayerCount)
    {
        // A count at or below zero counts as empty, and a count at or above the limit counts as
        // full. For example, with both switches off, 0 of 5 and 5 of 5 are rejected while 3 of 5
        // passes, and a limit of 0 makes every count full.
        if (!includeEmpty && currentPlayerCount <= 0) return false;
        if (!includeFull && currentPlayerCount >= maxPlayerCount) return false;
        return true;
    }

    public bool IncludesSelectionMask(BeatmapLevelSelectionMask configuration)
    {
        // Each active mask must equal the server's mask exactly; overlapping is not enough.
        // Inactive filters are skipped.
        if (filterDifficulties && difficultyFilter != configuration.difficulties) return false;
        if (filterModifiers && modifierFilter != configuration.modifiers) return false;
        if (filterSongPacks && songPackFilter != configuration.songPacks) return false;

        return true;
    }

    public UserServerFilter WithIncludePasswordProtected(bool includePasswordProtected)
    {
        return new UserServerFilter(
            includePasswordProtected,
            includeEmpty,
            includeFull,
            filterNames, nameFilter, filterDifficulties, difficultyFilter, filterModifiers, modifierFilter, filterSongPacks, songPackFilter);
    }

    public UserServerFilter WithIncludeEmpty(bool includeEmpty)
    {
        return new UserServerFilter(
            includePasswordProtected,
            includeEmpty,
            includeFull,
            filterNames, nameFilter, filterDifficulties, difficultyFilter, filterModifiers, modifierFilter, filterSongPacks, songPackFilter);
    }

    public UserServerFilter WithIncludeFull(bool includeFull)
    {
        return new UserServerFilter(
            includePasswordProtected,
            includeEmpty,
            includeFull,
            filterNames, nameFilter, filterDifficulties, difficultyFilter, filterModifiers, modifierFilter, filterSongPacks, songPackFilter);
    }

    /// <summary>
    /// The name defaults to null, so turning the filter off also drops the stored name. A given
    /// name is lowercased here and again in the constructor, which changes nothing the second time.
    /// </summary>
    public UserServerFilter WithFilterNames(bool filterNames, string? nameFilter = null)
    {
        return new UserServerFilter(
            includePasswordProtected,
            includeEmpty,
            includeFull,
            filterNames, nameFilter?.ToLowerInvariant(), filterDifficulties, difficultyFilter, filterModifiers, modifierFilter, filterSongPacks, songPackFilter);
    }

    /// <summary>
    /// Calling with false and no mask resets difficultyFilter to its default, so the earlier mask
    /// is not kept. WithFilterModifiers and WithFilterSongPacks behave the same way for their
    /// masks.
    /// </summary>
    public UserServerFilter WithFilterDifficulties(bool filterDifficulties, BeatmapDifficultyMask difficultyFilter = default)
    {
        return new UserServerFilter(
            includePasswordProtected,
            includeEmpty,
            includeFull,
            filterNames, nameFilter?.ToLowerInvariant(), filterDifficulties, difficultyFilter, filterModifiers, modifierFilter, filterSongPacks, songPackFilter);
    }

    public UserServerFilter WithFilterModifiers(bool filterModifiers, GameplayModifierMask modifierFilter = GameplayModifierMask.None)
    {
        return new UserServerFilter(
            includePasswordProtected,
            includeEmpty,
            includeFull,
            filterNames, nameFilter?.ToLowerInvariant(), filterDifficulties, difficultyFilter, filterModifiers, modifierFilter, filterSongPacks, songPackFilter);
    }

    public UserServerFilter WithFilterSongPacks(bool filterSongPacks, SongPackMask songPackFilter = default)
    {
        return new UserServerFilter(
            includePasswordProtected,
            includeEmpty,
            includeFull,
            filterNames, nameFilter?.ToLowerInvariant(), filterDifficulties, difficultyFilter, filterModifiers, modifierFilter, filterSongPacks, songPackFilter);
    }

    /// <summary>
    /// Explicit implementation for IEquatableByReference that forwards to the public Equals taking
    /// an in parameter.
    /// </summary>
    bool IEquatableByReference<UserServerFilter>.Equals(in UserServerFilter other) => Equals(in other);
}
