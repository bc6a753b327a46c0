/*
 * Describes the AAC encoder choice to the rest of the program: the bitrates, sample rates, channel
 * modes and bitrate modes a settings screen can offer, and the FFmpeg encoder, ADTS container and
 * Icecast content type used to run it. Every answer is fixed, and the format argument is never
 * read. Only the bitrate list depends on an input, the channel mode. Quality presets are turned
 * into an FFmpeg -q:a argument.
 */
using VelraNo.Core.Abstractions;
using VelraNo.Core.Models;

namespace VelraNo.Streaming.EncoderProviders;

public sealed class AacEncoderProvider : IEncoderProvider
{
    private static readonly int[] AacBitrates = [32, 48, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] SampleRates = [22050, 32000, 44100, 48000];
    private static readonly string[] Qualities = ["Normal", "High Quality", "Highest Quality"];

    public string Name => "Aac";
    public string DisplayName => "AAC";
    public bool IsAvailable => true;
    public string? UnavailableReason => null;
    public EncoderPluginType PluginType => EncoderPluginType.Aac;

    public IReadOnlyList<string> GetSupportedFormats() => ["AAC"];

    public IReadOnlyList<int> GetSupportedBitrates(string format, int sampleRate, ChannelMode channelMode, BitrateMode bitrateMode)
    {
        // Mono stops at 160 kbps, while stereo gets the full 32 to 320 list. A 192 kbps stereo
        // choice therefore has no mono match.
        if (channelMode == ChannelMode.Mono)
            return [32, 48, 64, 80, 96, 112, 128, 160];
        // ToList hands each caller a new list, so changes a caller makes never reach the shared
        // static array.
        return AacBitrates.ToList();
    }

    public IReadOnlyList<int> GetSupportedSampleRates(string format, ChannelMode channelMode)
        => [22050, 44100, 48000];

    public IReadOnlyList<ChannelMode> GetSupportedChannelModes(string format) => [ChannelMode.Stereo, ChannelMode.Mono];

    public IReadOnlyList<BitrateMode> GetSupportedBitrateModes(string format) => [BitrateMode.Cbr, BitrateMode.Vbr];

    public IReadOnlyList<string> GetQualityPresets(string format)
        => Qualities.ToList();

    public string GetFfmpegEncoder(string format) => "aac";
    public string GetFfmpegFormat(string format) => "adts";
    public string GetIcecastContentType(string format) => "audio/aac";

    /// <summary>
    /// "Highest Quality" gives 1 and "High Quality" gives 2. "Normal", unknown names and null all
    /// fall through to 5.
    /// </summary>
    public string GetQualityFfmpegArg(string format, string qualityPreset) => qualityPreset switch
    {
        "Highest Quality" => "-q:a 1",
        "High Quality" => "-q:a 2",
        _ => "-q:a 5"
    };

    public int GetDefaultBitrate(string format) => 128;
    public int GetDefaultSampleRate(string format) => 44100;
    public string GetDefaultQuality(string format) => "High Quality";
}
