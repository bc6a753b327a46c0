namespace VelraNo.Core.Models;

/// <summary>
/// Represents a track that has been queued for playback.
/// A lightweight playback unit derived from a local file or a playlist item.
/// </summary>
public sealed record QueuedTrack(
    string Id,
    string Title,
    string FilePath,
    string Artist = "",
    TimeSpan Duration = default)
{
    /// <summary>A display string for track duration (e.g., "3:42", or "1:05:00" from an hour on).</summary>
    public string DurationText => Duration.TotalSeconds > 0
        ? Duration.ToString(Duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss")
        : "--:--";

    /// <summary>Creates a QueuedTrack from a local file path.</summary>
    public static QueuedTrack FromFile(string filePath)
    {
        // The file path doubles as the Id, so queuing the same file twice gives two tracks with
        // equal Ids.
        var name = Path.GetFileNameWithoutExtension(filePath);
        // Artist stays empty and Duration zero, so DurationText shows "--:--" until filled in.
        return new QueuedTrack(filePath, name, filePath);
    }

    /// <summary>Creates a QueuedTrack from a playlist item.</summary>
    public static QueuedTrack FromPlaylistItem(PlaylistItem item) => new(
        item.Id,
        string.IsNullOrWhiteSpace(item.Artist) ? item.Title : $"{item.Artist} - {item.Title}",
        item.FilePath ?? item.Id,
        item.Artist ?? string.Empty,
        item.Duration ?? TimeSpan.Zero);

    /// <summary>Returns a PlaylistItem representation for serialisation to playlist file.</summary>
    public PlaylistItem ToPlaylistItem() => new(
        Id,
        Title,
        Artist,
        null,
        Duration,
        FilePath,
        null,
        null,
        null,
        null);
}
