/*
 * Holds the DJ API and song-request settings, plus readable names for encoder plugin types.
 */
namespace VelraNo.Core.Models;

public static class EncoderPluginTypeExtensions
{
    private static readonly Dictionary<EncoderPluginType, string> DisplayNames = new()
    {
        [EncoderPluginType.Mp3Normal]   = "MP3 Normal",
        [EncoderPluginType.Aac]         = "AAC",
        [EncoderPluginType.OggVorbis]   = "OGG (Vorbis)",
        [EncoderPluginType.Wma]         = "WMA",
        [EncoderPluginType.LegacyMp3Acm] = "Legacy MP3 (ACM Codec)",
    };

    /// <summary>
    /// Enum values missing from the table fall back to their ToString name, so an added type never
    /// throws here.
    /// </summary>
    public static string ToDisplayName(this EncoderPluginType type) =>
        DisplayNames.GetValueOrDefault(type, type.ToString());
}

public sealed class DjApiConfig
{
    /// <summary>
    /// EnableDjApi and EnableSongRequests default to false, while polling, notifications,
    /// auto-queue and every Send flag default to true.
    /// </summary>
    public bool EnableDjApi { get; set; }

    public bool EnableSongRequests { get; set; }

    public string DjName { get; set; } = string.Empty;
    public string DjDisplayName { get; set; } = string.Empty;
    public string ApiUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string RequestApiUrl { get; set; } = string.Empty;
    public bool RequestPollingEnabled { get; set; } = true;
    /// <summary>
    /// Defaults to 15 seconds; nothing here checks the value, so zero or a negative number is kept
    /// as given.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 15;
    public bool ShowRequestNotification { get; set; } = true;
    public bool AutoQueueApproved { get; set; } = true;
    public bool SendNowPlaying { get; set; } = true;
    public bool SendArtist { get; set; } = true;
    public bool SendTitle { get; set; } = true;
    public bool SendAlbum { get; set; } = true;
    public bool SendDjName { get; set; } = true;
    public bool SendStreamName { get; set; } = true;
}
