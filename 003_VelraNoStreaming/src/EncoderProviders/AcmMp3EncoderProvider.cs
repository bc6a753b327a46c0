/*
 * Describes an MP3 encoder choice that always reports itself unavailable, with a reason that
 * points the user to MP3 Normal. Each list it offers holds a single entry: 128 kbps, 44100 Hz,
 * stereo, CBR and "Normal". It names the same FFmpeg encoder, mp3 container and audio/mpeg type as
 * the normal MP3 choice. No method reads its arguments.
 */
using VelraNo.Core.Abstractions;
using VelraNo.Core.Models;

namespace VelraNo.Streaming.EncoderProviders;

public sealed class AcmMp3EncoderProvider : IEncoderProvider
{
    public string Name => "LegacyMp3Acm";
    public string DisplayName => "Legacy MP3 (ACM Codec)";
    public bool IsAvailable => false;
    public string? UnavailableReason => "ACM MP3 codec not installed on this system. Use MP3 Normal instead.";
    public EncoderPluginType PluginType => EncoderPluginType.LegacyMp3Acm;

    public IReadOnlyList<string> GetSupportedFormats() => ["MP3"];

    public IReadOnlyList<int> GetSupportedBitrates(string format, int sampleRate, ChannelMode channelMode, BitrateMode bitrateMode) => [128];
    public IReadOnlyList<int> GetSupportedSampleRates(string format, ChannelMode channelMode) => [44100];
    public IReadOnlyList<ChannelMode> GetSupportedChannelModes(string format) => [ChannelMode.Stereo];
    public IReadOnlyList<BitrateMode> GetSupportedBitrateModes(string format) => [BitrateMode.Cbr];
    public IReadOnlyList<string> GetQualityPresets(string format) => ["Normal"];

    public string GetFfmpegEncoder(string format) => "libmp3lame";
    public string GetFfmpegFormat(string format) => "mp3";
    public string GetIcecastContentType(string format) => "audio/mpeg";
    /// <summary>
    /// The empty string means no quality argument is added for any preset, whatever name is passed.
    /// </summary>
    public string GetQualityFfmpegArg(string format, string qualityPreset) => string.Empty;
    public int GetDefaultBitrate(string format) => 128;
    public int GetDefaultSampleRate(string format) => 44100;
    public string GetDefaultQuality(string format) => "Normal";
}
