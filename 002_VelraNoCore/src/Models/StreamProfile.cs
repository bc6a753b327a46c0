/*
 * Mutable stream configuration with defaults for encoder, server and station fields, where each
 * new instance gets a fresh identifier. Format is computed from EncoderPlugin, and Channels reads
 * and writes ChannelMode, so each pair stays consistent.
 */
namespace VelraNo.Core.Models;

public sealed class StreamProfile
{
    /// <summary>
    /// Format N gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New Stream";
    public StreamType ServerType { get; set; }
    public EncoderPluginType EncoderPlugin { get; set; }
    public string EncoderFormat { get; set; } = "MP3";
    public int Bitrate { get; set; } = 128;
    public int SampleRate { get; set; } = 44100;
    public ChannelMode ChannelMode { get; set; }
    public BitrateMode BitrateMode { get; set; }
    public string QualityPreset { get; set; } = "High Quality";
    public ResamplingMode ResamplingMode { get; set; } = ResamplingMode.HighQuality;
    public string Hostname { get; set; } = string.Empty;
    public int Port { get; set; } = 8000;
    public int DjPort { get; set; }
    public string Username { get; set; } = "source";
    public string Password { get; set; } = string.Empty;
    public string MountPoint { get; set; } = "/stream";
    public string StationName { get; set; } = string.Empty;
    public string? Genre { get; set; }
    public string? Website { get; set; }
    public string? Description { get; set; }
    public bool IsPublic { get; set; } = true;
    public bool AutoConnect { get; set; }
    public bool AutoReconnect { get; set; } = true;
    public DjApiConfig? DjApi { get; set; }

    public AudioCodec Format
    {
        // Any plugin type not listed falls back to MP3; for example, OggVorbis yields Ogg.
        get => EncoderPlugin switch
        {
            EncoderPluginType.Aac => AudioCodec.Aac,
            EncoderPluginType.OggVorbis => AudioCodec.Ogg,
            EncoderPluginType.Wma => AudioCodec.Wav,
            _ => AudioCodec.Mp3
        };
        // Assigned values are discarded, so Format changes only through EncoderPlugin.
        set { }
    }

    public int Channels
    {
        get => ChannelMode == ChannelMode.Mono ? 1 : 2;
        // Only 1 selects Mono; any other value, such as 0 or 6, selects Stereo and then reads back
        // as 2.
        set => ChannelMode = value == 1 ? ChannelMode.Mono : ChannelMode.Stereo;
    }
}
