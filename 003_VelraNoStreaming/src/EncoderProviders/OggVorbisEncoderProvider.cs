/*
 * Describes the Ogg Vorbis encoder choice, which uses FFmpeg's libvorbis with an ogg container
 * sent to Icecast as application/ogg. Every list is fixed and ignores its arguments. Bitrates are
 * the same for mono and stereo and at every sample rate. It has four quality presets instead of
 * three, mapped to Vorbis -q:a levels, where a higher number means higher quality.
 */
using VelraNo.Core.Abstractions;
using VelraNo.Core.Models;

namespace VelraNo.Streaming.EncoderProviders;

public sealed class OggVorbisEncoderProvider : IEncoderProvider
{
    private static readonly int[] VorbisBitrates = [32, 48, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] SampleRates = [22050, 32000, 44100, 48000];
    /// <summary>
    /// "Fast" appears only here. It has no case of its own in the quality switch and reaches the
    /// default branch.
    /// </summary>
    private static readonly string[] Qualities = ["Fast", "Normal", "High Quality", "Highest Quality"];

    public string Name => "OggVorbis";
    public string DisplayName => "OGG (Vorbis)";
    public bool IsAvailable => true;
    public string? UnavailableReason => null;
    public EncoderPluginType PluginType => EncoderPluginType.OggVorbis;

    public IReadOnlyList<string> GetSupportedFormats() => ["OGG Vorbis"];

    public IReadOnlyList<int> GetSupportedBitrates(string format, int sampleRate, ChannelMode channelMode, BitrateMode bitrateMode)
        => VorbisBitrates.ToList();

    public IReadOnlyList<int> GetSupportedSampleRates(string format, ChannelMode channelMode)
        => SampleRates.ToList();

    public IReadOnlyList<ChannelMode> GetSupportedChannelModes(string format) => [ChannelMode.Stereo, ChannelMode.Mono];

    public IReadOnlyList<BitrateMode> GetSupportedBitrateModes(string format) => [BitrateMode.Cbr, BitrateMode.Vbr, BitrateMode.Abr];

    public IReadOnlyList<string> GetQualityPresets(string format)
        => Qualities.ToList();

    public string GetFfmpegEncoder(string format) => "libvorbis";
    public string GetFfmpegFormat(string format) => "ogg";
    public string GetIcecastContentType(string format) => "application/ogg";

    /// <summary>
    /// The levels are 10, 6, 4 and 2. "Fast", unknown names and null all get 2, the lowest level
    /// offered.
    /// </summary>
    public string GetQualityFfmpegArg(string format, string qualityPreset) => qualityPreset switch
    {
        "Highest Quality" => "-q:a 10",
        "High Quality" => "-q:a 6",
        "Normal" => "-q:a 4",
        _ => "-q:a 2"
    };

    public int GetDefaultBitrate(string format) => 128;
    public int GetDefaultSampleRate(string format) => 44100;
    public string GetDefaultQuality(string format) => "High Quality";
}
