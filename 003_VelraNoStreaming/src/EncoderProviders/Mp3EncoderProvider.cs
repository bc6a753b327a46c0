/*
 * Describes the standard MP3 encoder choice, which uses FFmpeg's libmp3lame with an mp3 container
 * sent as audio/mpeg. It offers stereo or mono, with CBR, VBR or ABR. The bitrate list changes
 * with the channel mode; every other list is fixed, and the format argument is never read. Quality
 * presets map to a -q:a value, where a lower number asks for higher quality.
 */
using VelraNo.Core.Abstractions;
using VelraNo.Core.Models;

namespace VelraNo.Streaming.EncoderProviders;

public sealed class Mp3EncoderProvider : IEncoderProvider
{
    private static readonly int[] AllBitrates = [32, 48, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    /// <summary>
    /// The mono list adds 56 kbps, which the stereo list lacks, and ends at 160. A 56 kbps mono
    /// setting is therefore not valid once the channel mode is switched to stereo.
    /// </summary>
    private static readonly int[] MonoBitrates = [32, 48, 56, 64, 80, 96, 112, 128, 160];
    private static readonly int[] SampleRates = [22050, 32000, 44100, 48000];
    private static readonly string[] Qualities = ["Normal", "High Quality", "Highest Quality"];

    public string Name => "Mp3Normal";
    public string DisplayName => "MP3 Normal";
    public bool IsAvailable => true;
    public string? UnavailableReason => null;
    public EncoderPluginType PluginType => EncoderPluginType.Mp3Normal;

    public IReadOnlyList<string> GetSupportedFormats() => ["MP3"];

    public IReadOnlyList<int> GetSupportedBitrates(string format, int sampleRate, ChannelMode channelMode, BitrateMode bitrateMode)
    {
        if (channelMode == ChannelMode.Mono)
            return MonoBitrates.ToList();
        // ToList copies the array on each call, so callers may change their list without touching
        // the shared one.
        return AllBitrates.ToList();
    }

    public IReadOnlyList<int> GetSupportedSampleRates(string format, ChannelMode channelMode)
        => SampleRates.ToList();

    public IReadOnlyList<ChannelMode> GetSupportedChannelModes(string format) => [ChannelMode.Stereo, ChannelMode.Mono];

    public IReadOnlyList<BitrateMode> GetSupportedBitrateModes(string format) => [BitrateMode.Cbr, BitrateMode.Vbr, BitrateMode.Abr];

    public IReadOnlyList<string> GetQualityPresets(string format)
        => Qualities.ToList();

    public string GetFfmpegEncoder(string format) => "libmp3lame";
    public string GetFfmpegFormat(string format) => "mp3";
    public string GetIcecastContentType(string format) => "audio/mpeg";

    /// <summary>
    /// "Highest Quality" gives 0 and "High Quality" gives 2. "Normal", any unrecognised name and
    /// null all give 5.
    /// </summary>
    public string GetQualityFfmpegArg(string format, string qualityPreset) => qualityPreset switch
    {
        "Highest Quality" => "-q:a 0",
        "High Quality" => "-q:a 2",
        _ => "-q:a 5"
    };

    public int GetDefaultBitrate(string format) => 128;
    public int GetDefaultSampleRate(string format) => 44100;
    public string GetDefaultQuality(string format) => "High Quality";
}
