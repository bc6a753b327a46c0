namespace VelraNo.Core.Models;

/// <summary>
/// Audio encoding codec used for a station's encoder output.
/// </summary>
public enum AudioCodec
{
    /// <summary>
    /// Values are persisted numbers; keep existing assignments and append new members instead of
    /// renumbering.
    /// </summary>
    Mp3 = 0,
    Aac = 1,
    AacPlus = 2,
    Ogg = 3,
    Opus = 4,
    Flac = 5,
    Wav = 6,
}

public static class AudioCodecExtensions
{
    /// <summary>
    /// Content-Type sent to the server for each codec; every current enum member has an entry here.
    /// </summary>
    private static readonly Dictionary<AudioCodec, string> ContentTypes = new()
    {
        [AudioCodec.Mp3]     = "audio/mpeg",
        [AudioCodec.Aac]     = "audio/aac",
        [AudioCodec.AacPlus] = "audio/aacp",
        [AudioCodec.Ogg]     = "application/ogg",
        [AudioCodec.Opus]    = "audio/ogg",
        [AudioCodec.Flac]    = "audio/flac",
        [AudioCodec.Wav]     = "audio/wav",
    };

    public static string ToIcecastContentType(this AudioCodec codec) =>
        ContentTypes.GetValueOrDefault(codec, "audio/mpeg");
}

/// <summary>
/// Detected media format of a local file.
/// </summary>
public enum AudioFormat
{
    /// <summary>
    /// Zero is Unknown, so a default-initialised value means undetected rather than Mp3.
    /// </summary>
    Unknown = 0,
    Mp3     = 1,
    Aac     = 2,
    Flac    = 3,
    Wav     = 4,
    Ogg     = 5,
    Wma     = 6,
}

/// <summary>
/// Channel configuration for the encoder output.
/// </summary>
public enum ChannelMode
{
    /// <summary>
    /// Stereo is zero and therefore the default.
    /// </summary>
    Stereo = 0,
    Mono   = 1,
    Joint  = 2,
}

/// <summary>
/// Bitrate control strategy.
/// </summary>
public enum BitrateMode
{
    /// <summary>Constant bitrate.</summary>
    Cbr = 0,

    /// <summary>Variable bitrate.</summary>
    Vbr = 1,

    /// <summary>Average bitrate.</summary>
    Abr = 2,
}

/// <summary>
/// Sample-rate conversion quality.
/// </summary>
public enum ResamplingMode
{
    /// <summary>
    /// Fast is zero and therefore the default resampling mode.
    /// </summary>
    Fast        = 0,
    HighQuality = 1,
}

/// <summary>
/// Supported Shoutcast/Icecast protocol versions.
/// </summary>
public enum StreamType
{
    /// <summary>
    /// Numbering is not in protocol-version order: Shoutcast2 is 1 and Shoutcast1 is 2.
    /// </summary>
    Icecast    = 0,
    Shoutcast2 = 1,
    Shoutcast1 = 2,
}
