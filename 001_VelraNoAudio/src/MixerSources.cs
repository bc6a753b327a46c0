namespace VelraNo.Audio;

/// <summary>
/// Each value equals its member name, so it works both as a constant and as a readable source key.
/// </summary>
public static class MixerSources
{
    public const string DeckA   = nameof(DeckA);
    public const string DeckB   = nameof(DeckB);
    public const string Microphone = nameof(Microphone);
    public const string CartWall   = nameof(CartWall);
    public const string AutoDj  = nameof(AutoDj);
    public const string VoiceTrack = nameof(VoiceTrack);
    /// <summary>Analog source from a hardware line-input device.</summary>
    public const string LineIn = nameof(LineIn);
}

/// <summary>Creates audio engine instances for deck playback.</summary>
public interface IAudioEngineFactory
{
    VelraNo.Core.Abstractions.IAudioEngine Create(string? sourceName = null);
}
