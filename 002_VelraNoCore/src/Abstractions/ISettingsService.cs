/*
 * Defines one settings store as a contract: each application option is a typed property that can
 * be read and written, grouped by area, next to generic key-based GetValue and SetValue calls and
 * a Save and Load pair that move values between memory and the backing store. The contract does
 * not say whether a property setter writes through at once or waits for Save. A caller that needs
 * a change to outlast the process should call Save after setting it. Load replaces whatever is
 * held in memory with the stored values.
 */
namespace VelraNo.Core.Abstractions;

/// <summary>
/// Provides strongly-typed access to all user/application settings of
/// VelraNo.
/// </summary>
public interface ISettingsService
{
    // -------------------------------------------------------------------
    // API / Authentication
    // -------------------------------------------------------------------

    string ApiBaseUrl { get; set; }

    /// <summary>
    /// The token and its expiry are independent setters, so nothing here keeps them consistent;
    /// code that stores a new token should also store its expiry.
    /// </summary>
    string AuthToken { get; set; }

    /// <summary>
    /// A DateTime carries a Kind, so an expiry check must compare it against the same clock it was
    /// stored in (UTC against UtcNow, local against Now), or the token looks valid for hours longer
    /// or shorter.
    /// </summary>
    DateTime TokenExpiry { get; set; }

    string LastUsername { get; set; }

    /// <summary>
    /// Ordered read-only collection of the selected station ids.
    /// </summary>
    IReadOnlyList<string> SelectedStationIds { get; set; }

    // -------------------------------------------------------------------
    // Audio Engine & Source Setup
    // -------------------------------------------------------------------
    string PlaybackDeviceId { get; set; }
    string MicrophoneDeviceId { get; set; }
    /// <summary>
    /// Buffer size and latency are plain ints, so zero or negative values are representable and any
    /// range check belongs to the code that writes or reads them.
    /// </summary>
    int MasterBufferSize { get; set; }
    int AudioLatencyMs { get; set; }
    string OutputSource { get; set; }
    bool EnableDirectSound { get; set; }
    int MaxRetries { get; set; }

    // -------------------------------------------------------------------
    // Metadata & Analytics
    // -------------------------------------------------------------------
    bool NowPlayingUpdates { get; set; }
    /// <summary>
    /// The interval is a separate property from the on/off flag before it, so its value is kept
    /// even while updates are switched off.
    /// </summary>
    int NowPlayingIntervalSec { get; set; }
    bool ListenerStatistics { get; set; }
    int ListenerStatsIntervalSec { get; set; }

    // -------------------------------------------------------------------
    // Connectivity & Broadcast Engine
    // -------------------------------------------------------------------
    int ConnectionTimeoutSec { get; set; }
    int HeartbeatIntervalSec { get; set; }
    bool AutomaticFailover { get; set; }

    // -------------------------------------------------------------------
    // DJ & Auto Mode
    // -------------------------------------------------------------------
    string DjMode { get; set; }
    /// <summary>
    /// DjMode, AutoDjEnabled and ManualDjEnabled are stored independently, so both flags can be
    /// true at once or disagree with the mode string; readers must choose which one wins.
    /// </summary>
    bool AutoDjEnabled { get; set; }
    bool ManualDjEnabled { get; set; }
    bool ReconnectOnStreamDrop { get; set; }
    bool AutomaticDeviceDetection { get; set; }
    int ReconnectDelaySec { get; set; }

    // -------------------------------------------------------------------
    // UX & Appearance
    // -------------------------------------------------------------------
    string Theme { get; set; }
    /// <summary>
    /// A whole-number percentage, so a scale of one and a quarter is stored as 125, not 1.25.
    /// </summary>
    int FontScalePercent { get; set; }
    bool ShowAlbumArt { get; set; }
    bool AutoSaveLayout { get; set; }

    // -------------------------------------------------------------------
    // Logging & Diagnostics
    // -------------------------------------------------------------------
    string LogLevel { get; set; }
    string LogFilePath { get; set; }
    int LogAutoCleanupDays { get; set; }
    bool EnableExperimentalFeatures { get; set; }
    bool ShowDebugInfo { get; set; }
    bool DeveloperMode { get; set; }

    // -------------------------------------------------------------------
    // Network & Profiles
    // -------------------------------------------------------------------
    bool AutoConnectOnStartup { get; set; }
    string DefaultStreamServer { get; set; }
    /// <summary>
    /// A TCP port only fits 0 to 65535, but the int type accepts any value, so validate before
    /// connecting.
    /// </summary>
    int DefaultStreamPort { get; set; }

    // -------------------------------------------------------------------
    // Playlists and Automation
    // -------------------------------------------------------------------
    /// <summary>
    /// Crossfade length in whole seconds; zero gives no overlap between tracks.
    /// </summary>
    int CrossfadeDurationSec { get; set; }
    bool IntroOutroDetection { get; set; }
    /// <summary>
    /// Kept as free text rather than an enum, so readers must handle unrecognised values.
    /// </summary>
    string DefaultRotationMode { get; set; }

    // -------------------------------------------------------------------
    // Library & Media
    // -------------------------------------------------------------------
    /// <summary>
    /// Scan paths are held in one string, so several folders need a separator agreed between writer
    /// and reader.
    /// </summary>
    string LibraryScanPaths { get; set; }
    string LibraryFileTypeFilter { get; set; }
    bool WatchFolders { get; set; }
    /// <summary>
    /// The only nullable setting: null means no interval has been set, which is distinct from an
    /// explicit zero.
    /// </summary>
    int? WatchIntervalSeconds { get; set; }
    string WatchTargetPlaylist { get; set; }

    // -------------------------------------------------------------------
    // Interactive & Live
    // -------------------------------------------------------------------
    int DefaultCooldownMinutes { get; set; }
    int MaxRequestsPerHour { get; set; }
    bool AutoApproveInLibrary { get; set; }
    string DefaultMicProfile { get; set; }
    /// <summary>
    /// Ducking, EQ and limiter defaults are doubles with no unit or range fixed by the type.
    /// </summary>
    double DefaultDuckingDepth { get; set; }
    double DefaultEqLow { get; set; }
    double DefaultEqMid { get; set; }
    double DefaultEqHigh { get; set; }
    double DefaultLimiterCeiling { get; set; }

    // -------------------------------------------------------------------
    // Encoders
    // -------------------------------------------------------------------
    string DefaultEncoderFormat { get; set; }
    /// <summary>
    /// Stored as a string although AudioCodec exists, so mapping it to a codec needs parsing such
    /// as Enum.TryParse, with a fallback for text that matches no member.
    /// </summary>
    int DefaultEncoderBitrate { get; set; }
    int DefaultEncoderSampleRate { get; set; }

    // -------------------------------------------------------------------
    // Hotkeys
    // -------------------------------------------------------------------
    string HotkeyPlayPause { get; set; }
    /// <summary>
    /// Hotkeys are stored as strings; their key-combination syntax is not fixed by this contract,
    /// so writer and reader must agree on it.
    /// </summary>
    string HotkeySkipTrack { get; set; }
    string HotkeyMute { get; set; }
    string HotkeyFadeAToB { get; set; }
    string HotkeyFadeBToA { get; set; }

    // -------------------------------------------------------------------
    // Notifications
    // -------------------------------------------------------------------
    bool NotifyStreamDrop { get; set; }
    bool NotifyEncoderError { get; set; }
    bool NotifyRequestReceived { get; set; }
    bool NotifyRecordingStarted { get; set; }
    bool NotifyRecordingStopped { get; set; }

    // -------------------------------------------------------------------
    // Other Services
    // -------------------------------------------------------------------
    int SchedulerDefaultRetryCount { get; set; }
    bool SchedulerVerboseLogging { get; set; }
    string RecordingDefaultFormat { get; set; }
    bool RecordingAutoSplit { get; set; }
    /// <summary>
    /// The split interval is kept independently of RecordingAutoSplit and only matters when
    /// splitting is on; zero or negative values are not excluded by the type.
    /// </summary>
    int RecordingSplitIntervalMin { get; set; }

    // -------------------------------------------------------------------
    // Security
    // -------------------------------------------------------------------
    bool EnableLocalPin { get; set; }
    /// <summary>
    /// Held as a string so leading zeros survive; a PIN of "0042" parsed to an int would become 42
    /// and no longer match.
    /// </summary>
    string LocalPin { get; set; }
    int SessionTimeoutMinutes { get; set; }

    // -------------------------------------------------------------------
    // Updates
    // -------------------------------------------------------------------
    bool AutoCheckUpdates { get; set; }
    /// <summary>
    /// Free text, so any channel name is accepted here without checking.
    /// </summary>
    string UpdateChannel { get; set; }

    // -------------------------------------------------------------------
    // Misc
    // -------------------------------------------------------------------
    string ChatEmbedUrl { get; set; }

    // -------------------------------------------------------------------
    // Generic persistence primitives
    // -------------------------------------------------------------------
    /// <summary>Retrieve a persisted value by storage key.</summary>
    T GetValue<T>(string key, T defaultValue);

    /// <summary>Persist a value by storage key.</summary>
    void SetValue<T>(string key, T value);

    /// <summary>Flush pending settings to the underlying store.</summary>
    void Save();

    /// <summary>Reload settings from the underlying store into memory.</summary>
    void Load();
}
