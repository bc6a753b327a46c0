/*
 * Holds a track's identity, rights, file, playback, DJ-workflow and artwork data in one record,
 * and converts to and from PlaylistItem. Non-nullable string fields default to empty, so callers
 * can read them without null checks. Only Id is init-only; every other property can be changed
 * after construction.
 */
namespace VelraNo.Core.Models;

/// <summary>
/// Rich metadata for a track.
/// </summary>
public sealed record TrackMetadata
{
    // === Core Identification ===
    public string Id { get; init; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    public string AlbumArtist { get; set; } = string.Empty;
    public string Genre { get; set; } = string.Empty;
    public int? Year { get; set; }
    public int? TrackNumber { get; set; }
    public int? DiscNumber { get; set; }
    public TimeSpan? Duration { get; set; }

    // === Rights Management ===
    public string Composer { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string RecordLabel { get; set; } = string.Empty;
    public string ISRC { get; set; } = string.Empty;
    public string Copyright { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;

    // === File Properties ===
    public AudioFormat FileFormat { get; set; } = AudioFormat.Unknown;
    public string Filename { get; set; } = string.Empty;
    public string LocalFilePath { get; set; } = string.Empty;
    public long? FileSize { get; set; }
    public string? FileHash { get; set; }
    public DateTime? LastModified { get; set; }

    // === Playback Tracking ===
    public DateTime? LastPlayed { get; set; }
    public int PlayCount { get; set; }
    public string? LastPlayedBy { get; set; }

    // === DJ Workflow ===
    public QueueStatus QueueStatus { get; set; } = QueueStatus.None;
    public double? ReplayGain { get; set; }
    public TimeSpan? CueIn { get; set; }
    public TimeSpan? CueOut { get; set; }

    // === Artwork ===
    public bool EmbeddedArtworkAvailable { get; set; }
    public string? ArtworkUrl { get; set; }
    public string? CachedArtworkId { get; set; }
    public string? ArtworkFolder { get; set; }

    /// <summary>
    /// Builds metadata from a playlist item, deriving format and filename from its path; every
    /// field PlaylistItem does not supply keeps its default.
    /// </summary>
    public static TrackMetadata FromPlaylistItem(PlaylistItem item)
    {
        // Takes the extension without its dot, in lower case, so a path ending "Song.M4A" gives
        // "m4a"; a null or empty path gives an empty string.
        var ext = string.IsNullOrEmpty(item.FilePath)
            ? ""
            : Path.GetExtension(item.FilePath)?.TrimStart('.').ToLowerInvariant() ?? "";

        // Both aac and m4a map to Aac, and an unlisted extension such as opus, or an empty one,
        // gives Unknown.
        var format = ext switch
        {
            "mp3" => AudioFormat.Mp3,
            "aac" or "m4a" => AudioFormat.Aac,
            "flac" => AudioFormat.Flac,
            "wav" => AudioFormat.Wav,
            "ogg" => AudioFormat.Ogg,
            "wma" => AudioFormat.Wma,
            _ => AudioFormat.Unknown
        };

        return new TrackMetadata
        {
            Id = item.Id,
            Artist = item.Artist ?? string.Empty,
            Title = item.Title,
            Album = item.Album ?? string.Empty,
            Duration = item.Duration,
            LocalFilePath = item.FilePath ?? string.Empty,
            Filename = string.IsNullOrEmpty(item.FilePath) ? "" : Path.GetFileName(item.FilePath),
            FileFormat = format
        };
    }

    /// <summary>
    /// Only id, title, artist, album, duration and path go back, so a round trip drops all other
    /// metadata, and an artist or album that was null comes back as an empty string.
    /// </summary>
    public PlaylistItem ToPlaylistItem() => new(
        Id,
        Title,
        Artist,
        Album,
        Duration,
        LocalFilePath);
}
