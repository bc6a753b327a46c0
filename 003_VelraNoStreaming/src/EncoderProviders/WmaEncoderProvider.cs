/*
 * Describes a fixed WMA encoding profile. Every query returns constant values and ignores the
 * format, sample rate and mode arguments it is given. Callers get the option lists, which offer
 * only CBR and joint or stereo channels, along with defaults that are each members of those lists.
 * The ffmpeg getters name the wmav2 encoder and the asf container, and the Icecast content type is
 * audio/x-ms-wma.
 */
using VelraNo.Core.Abstractions;
using VelraNo.Core.Models;

namespace VelraNo.Streaming.EncoderProviders;

public sealed class WmaEncoderProvider : IEncoderProvider
{
    public string Name => "Wma";
    public string DisplayName => "WMA";
    public bool IsAvailable => true;
    public string? UnavailableReason => null;
    /// <summary>
    /// Reported as the WMA plugin; the wmav2 encoder and asf container returned below drive the
    /// encode.
    /// </summary>
    public EncoderPluginType PluginType => EncoderPluginType.Wma;

    public IReadOnlyList<string> GetSupportedFormats() => new[] { "WMA" };

    /// <summary>
    /// The default bitrate of 128 appears in this list, and so does the default sample rate of
    /// 44100 in the next one.
    /// </summary>
    private static readonly int[] WmaBitrates = { 32, 48, 64, 80, 96, 128, 160, 192, 256, 320 };
    private static readonly int[] WmaSampleRates = { 22050, 32000, 44100, 48000 };
    private static readonly string[] Qualities = { "Normal", "High Quality", "Highest Quality" };

    /// <summary>
    /// ToList builds a new list on each call, so callers cannot alter the shared static array
    /// through the result.
    /// </summary>
    public IReadOnlyList<int> GetSupportedBitrates(string format, int sampleRate, ChannelMode channelMode, BitrateMode bitrateMode) =>
        WmaBitrates.ToList();

    public IReadOnlyList<int> GetSupportedSampleRates(string format, ChannelMode channelMode) => WmaSampleRates.ToList();

    public IReadOnlyList<ChannelMode> GetSupportedChannelModes(string format) =>
        new[] { ChannelMode.Joint, ChannelMode.Stereo };

    public IReadOnlyList<BitrateMode> GetSupportedBitrateModes(string format) =>
        new[] { BitrateMode.Cbr };

    public IReadOnlyList<string> GetQualityPresets(string format) => Qualities.ToList();

    public string GetFfmpegEncoder(string format) => "wmav2";
    public string GetFfmpegFormat(string format) => "asf";
    public string GetIcecastContentType(string format) => "audio/x-ms-wma";
    /// <summary>
    /// Every preset, including an unknown one, yields the same empty argument.
    /// </summary>
    public string GetQualityFfmpegArg(string format, string qualityPreset) => string.Empty;
    public int GetDefaultBitrate(string format) => 128;
    public int GetDefaultSampleRate(string format) => 44100;
    public string GetDefaultQuality(string format) => "High Quality";
}
