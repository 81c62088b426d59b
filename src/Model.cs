using System;

namespace DalleRio;

public sealed record Song(long Id, string Path, string Title, string Artist, string Album)
{
    /// <summary>
    /// The album bracket is dropped when Album is null, empty or whitespace.
    /// </summary>
    public string Display => $"{Artist} — {Title}{(string.IsNullOrWhiteSpace(Album) ? "" : $"  [{Album}]")}";
}

/// <summary>A queue row: its position slot and the song stored there.</summary>
public sealed record QueueEntry(long Position, Song Song)
{
    public string Display => Song.Display;
}

public sealed record HistoryEntry(long Id, long SongId, string Artist, string Title, DateTime Played)
{
    public string Display => $"{Played:yyyy-MM-dd HH:mm:ss}  {Artist} — {Title}";
}

/// <summary>A search hit, labeled with the section it was found in.</summary>
public sealed record SearchHit(string Section, Song Song)
{
    /// <summary>
    /// Unlike Song.Display, the album bracket is always added, so an empty Album shows as "[]" at
    /// the end.
    /// </summary>
    public string Display => $"[{Section}] {Song.Artist} — {Song.Title}  [{Song.Album}]";
}
