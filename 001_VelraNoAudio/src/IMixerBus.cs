namespace VelraNo.Audio;

public interface IMixerBus
{
    /// <summary>
    /// Sources can only be added once the bus reports ready, normally after EnsureStarted.
    /// </summary>
    bool IsReady { get; }
    int SampleRate { get; }
    int Channels { get; }
    bool MasterMuted { get; set; }

    void EnsureStarted();
    /// <summary>
    /// Returns false when the source could not be added to the mix.
    /// </summary>
    bool AddSource(string sourceName, int channelHandle);
    void RemoveSource(string sourceName);

    /// <summary>
    /// Add a source that bypasses the automatic DSP.
    /// </summary>
    void AddDirectSource(string sourceName, int channelHandle);
    void RemoveDirectSource(string sourceName);

    /// <summary>
    /// Put this source on cue (only heard in the cue/preview output).
    /// </summary>
    void SetSourceCue(string sourceName, bool cue);
    bool IsSourceCue(string sourceName);

    /// <summary>Cue bus volume (0..1).</summary>
    void SetCueVolume(float volume);
    /// <summary>
    /// Volumes are linear gains from 0 to 1.
    /// </summary>
    float GetCueVolume();

    void SetSourceVolume(string sourceName, float volume);
    float GetSourceVolume(string sourceName);

    void SetMasterVolume(float volume);
    void SetMonitorVolume(float volume);

    /// <summary>
    /// Master mix PCM data as raw bytes.
    /// </summary>
    event Action<byte[]>? CaptureSample;
}

public interface IVoiceRecorder
{
    bool IsRecording { get; }
    string? OutputPath { get; }
    void Start(string filePath);
    void Stop();

    event EventHandler? RecordingStopped;
}
