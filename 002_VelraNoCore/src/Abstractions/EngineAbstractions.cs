using VelraNo.Core.Models;

namespace VelraNo.Core.Abstractions;

/// <summary>
/// Playback contract for a single loaded file; disposing releases the engine.
/// </summary>
public interface IAudioEngine : IDisposable
{
    /// <summary>
    /// Reports position, duration and level while playing.
    /// </summary>
    event EventHandler<PositionChangedEventArgs>? PositionChanged;
    event EventHandler? PlaybackEnded;

    string? CurrentFile { get; }
    TimeSpan Duration { get; }
    /// <summary>
    /// Settable as an alternative to Seek.
    /// </summary>
    TimeSpan Position { get; set; }
    bool IsPlaying { get; }
    double Volume { get; set; }
    bool IsMuted { get; set; }
    double Level { get; }

    /// <summary>
    /// Gains for three bands in decibels.
    /// </summary>
    void SetEq(double bassDb, double midDb, double trebleDb);

    /// <summary>
    /// Loads a file for playback; Play, Pause, Stop and Seek act on the most recently loaded file.
    /// </summary>
    Task LoadAsync(string filePath, CancellationToken cancellationToken = default);
    void Play();
    void Pause();
    void Stop();
    void Seek(TimeSpan position);
}

public sealed class PositionChangedEventArgs : EventArgs
{
    /// <summary>
    /// The per-channel levels default to 0, so events raised without them report silence on each
    /// side while Level holds the combined value.
    /// </summary>
    public PositionChangedEventArgs(TimeSpan position, TimeSpan duration, double level, double levelLeft = 0, double levelRight = 0)
    {
        Position = position;
        Duration = duration;
        Level = level;
        LevelLeft = levelLeft;
        LevelRight = levelRight;
    }

    public TimeSpan Position { get; }
    public TimeSpan Duration { get; }
    public double Level { get; }
    public double LevelLeft { get; }
    public double LevelRight { get; }
}

/// <summary>
/// Describes one encoder and the options it offers. Each query takes the format key returned by
/// GetSupportedFormats.
/// </summary>
public interface IEncoderProvider
{
    string Name { get; }
    string DisplayName { get; }
    /// <summary>
    /// When false, UnavailableReason explains why.
    /// </summary>
    bool IsAvailable { get; }
    string? UnavailableReason { get; }
    EncoderPluginType PluginType { get; }

    /// <summary>The actual format keys (codec names) this encoder can produce.</summary>
    IReadOnlyList<string> GetSupportedFormats();

    /// <summary>Valid bitrate values for this encoder/format combination.</summary>
    IReadOnlyList<int> GetSupportedBitrates(string format, int sampleRate, ChannelMode channelMode, BitrateMode bitrateMode);

    /// <summary>Valid sample rates for this encoder — empty means "use source".</summary>
    IReadOnlyList<int> GetSupportedSampleRates(string format, ChannelMode channelMode);

    /// <summary>Valid channel modes (Mono / Stereo) for this encoder/format combination.</summary>
    IReadOnlyList<ChannelMode> GetSupportedChannelModes(string format);

    /// <summary>Valid bitrate modes — CBR, VBR, ABR. Empty when the codec doesn't support it.</summary>
    IReadOnlyList<BitrateMode> GetSupportedBitrateModes(string format);

    /// <summary>Quality presets (Low, High, Lossless, etc.) for the format.</summary>
    IReadOnlyList<string> GetQualityPresets(string format);

    /// <summary>FFmpeg encoder name (e.g. "libmp3lame", "libopus", "libvorbis").</summary>
    string GetFfmpegEncoder(string format);

    /// <summary>FFmpeg output format (e.g. "mp3", "ogg", "wav", "flac").</summary>
    string GetFfmpegFormat(string format);

    /// <summary>Icecast Content-Type header value for the format.</summary>
    string GetIcecastContentType(string format);

    /// <summary>Returns the FFmpeg quality arg for a given preset (e.g. "-q:a 3", "-compression_level 6").</summary>
    string GetQualityFfmpegArg(string format, string qualityPreset);

    /// <summary>Default bitrate for first-time use.</summary>
    int GetDefaultBitrate(string format);

    /// <summary>Default sample rate.</summary>
    int GetDefaultSampleRate(string format);

    /// <summary>Default quality preset.</summary>
    string GetDefaultQuality(string format);
}
