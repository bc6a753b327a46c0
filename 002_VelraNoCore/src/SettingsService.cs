/*
 * Keeps the application's settings as typed properties with built-in defaults, plus a free-form
 * key/value bag, and stores both in one indented JSON file. The constructor gives most typed
 * properties a default. Load then overwrites only those whose keys are in the file with a usable
 * JSON kind, and replaces the bag with every key it read. Save merges the bag with a snapshot of
 * the typed properties, letting the typed values win on shared keys, and writes the result.
 * GetValue and SetValue work on the bag alone, so values from disk reach them as JsonElement and
 * are converted on each read. Load and Save catch and discard errors from reading, parsing and
 * writing, so callers get no signal of failure.
 */
using System.Text.Json;
using VelraNo.Core.Abstractions;

namespace VelraNo.Core;

public sealed class SettingsService : ISettingsService
{
    /// <summary>
    /// Path read by Load and written by Save. A relative path is resolved against the process's
    /// current directory at each call, not at construction.
    /// </summary>
    private readonly string _configFile;
    /// <summary>
    /// Free-form store used by GetValue, SetValue, Load and Save. After Load every entry is a
    /// JsonElement from the file, including the keys that also back typed properties. After
    /// SetValue an entry holds the caller's object as given. Entries whose keys match a typed
    /// property are overwritten by that property when saved.
    /// </summary>
    private readonly Dictionary<string, object> _values = new();
    /// <summary>
    /// Used only by Save, to write indented output. Load and GetValue deserialize with the
    /// serializer's default options.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Starts as an empty array. Load replaces it with a List&lt;string&gt; read from the file's
    /// array, and Save writes it as a JSON array.
    /// </summary>
    public IReadOnlyList<string> SelectedStationIds { get; set; } = Array.Empty<string>();

    /// <summary>
    /// The defaults set here stay in effect for any key the file lacks and for a missing or
    /// unreadable file. If Load stops partway, they also stay in effect for every property it had
    /// not reached. AuthToken, TokenExpiry and LastUsername are not set here, so they start as
    /// null, default(DateTime) and null.
    /// </summary>
    public SettingsService(string? configFile = null)
    {
        // Passing null selects the path in AppConstants.ConfigFile. An explicit path, such as a
        // temporary file, keeps Load and Save off that shared file.
        _configFile = configFile ?? AppConstants.ConfigFile;
        // Load can replace this with the stored URL. It puts this default back when the stored one
        // contains the host text it checks for.
        ApiBaseUrl = AppConstants.DefaultApiBaseUrl;
        PlaybackDeviceId = string.Empty;
        MicrophoneDeviceId = string.Empty;
        MasterBufferSize = 8192;
        AudioLatencyMs = 100;
        OutputSource = "mixer";
        EnableDirectSound = true;
        MaxRetries = 3;
        NowPlayingUpdates = true;
        NowPlayingIntervalSec = 30;
        ListenerStatistics = true;
        ListenerStatsIntervalSec = 60;
        ConnectionTimeoutSec = 15;
        HeartbeatIntervalSec = 30;
        AutomaticFailover = true;
        DjMode = "auto";
        AutoDjEnabled = true;
        ManualDjEnabled = false;
        ReconnectOnStreamDrop = true;
        AutomaticDeviceDetection = true;
        ReconnectDelaySec = 5;
        Theme = "Dark";
        FontScalePercent = 100;
        ShowAlbumArt = true;
        AutoSaveLayout = true;
        LogLevel = "Info";
        LogFilePath = "";
        LogAutoCleanupDays = 30;
        EnableExperimentalFeatures = false;
        ShowDebugInfo = false;
        DeveloperMode = false;
        AutoConnectOnStartup = false;
        DefaultStreamServer = "";
        DefaultStreamPort = 8000;
        CrossfadeDurationSec = 2;
        IntroOutroDetection = false;
        DefaultRotationMode = "Sequential";
        LibraryScanPaths = "";
        LibraryFileTypeFilter = ".mp3,.wav,.flac,.ogg,.aac,.wma";
        WatchFolders = false;
        // WatchIntervalSeconds is nullable, and Save writes 60 in place of null, the same number
        // set here.
        WatchIntervalSeconds = 60;
        // Starts as null, but Save writes null as an empty string, so after a save and load it
        // comes back as "" rather than null.
        WatchTargetPlaylist = null;
        DefaultCooldownMinutes = 30;
        MaxRequestsPerHour = 5;
        AutoApproveInLibrary = true;
        DefaultMicProfile = "Default";
        DefaultDuckingDepth = 50;
        DefaultEqLow = 0;
        DefaultEqMid = 0;
        DefaultEqHigh = 0;
        DefaultLimiterCeiling = -2;
        DefaultEncoderFormat = "MP3";
        DefaultEncoderBitrate = 128;
        DefaultEncoderSampleRate = 44100;
        HotkeyPlayPause = "Space";
        HotkeySkipTrack = "Ctrl+Right";
        HotkeyMute = "Ctrl+M";
        HotkeyFadeAToB = "F5";
        HotkeyFadeBToA = "F6";
        NotifyStreamDrop = true;
        NotifyEncoderError = true;
        NotifyRequestReceived = true;
        NotifyRecordingStarted = false;
        NotifyRecordingStopped = false;
        SchedulerDefaultRetryCount = 2;
        SchedulerVerboseLogging = false;
        RecordingDefaultFormat = "WAV";
        RecordingAutoSplit = false;
        RecordingSplitIntervalMin = 60;
        EnableLocalPin = false;
        LocalPin = "";
        SessionTimeoutMinutes = 60;
        AutoCheckUpdates = true;
        UpdateChannel = "Stable";
        ChatEmbedUrl = "";
    }

    /// <summary>
    /// Each typed property below is persisted under a key equal to its own name: Save lists it in
    /// the payload and Load has a matching branch. A new property needs a default in the
    /// constructor, a payload entry and a Load branch. Without the payload entry it is never
    /// written. Without the branch it is written but never read back, so each start sees the
    /// constructor default.
    /// </summary>
    public string ApiBaseUrl { get; set; }
    public string? AuthToken { get; set; }
    /// <summary>
    /// Not set in the constructor, so it starts as DateTime.MinValue. Save serializes it as an ISO
    /// 8601 string, and Load parses it back from that string.
    /// </summary>
    public DateTime TokenExpiry { get; set; }
    public string? LastUsername { get; set; }
    public string PlaybackDeviceId { get; set; }
    public string MicrophoneDeviceId { get; set; }
    public int MasterBufferSize { get; set; }
    public int AudioLatencyMs { get; set; }
    public string OutputSource { get; set; }
    public bool EnableDirectSound { get; set; }
    public int MaxRetries { get; set; }
    public bool NowPlayingUpdates { get; set; }
    public int NowPlayingIntervalSec { get; set; }
    public bool ListenerStatistics { get; set; }
    public int ListenerStatsIntervalSec { get; set; }
    public int ConnectionTimeoutSec { get; set; }
    public int HeartbeatIntervalSec { get; set; }
    public bool AutomaticFailover { get; set; }
    public string DjMode { get; set; }
    public bool AutoDjEnabled { get; set; }
    public bool ManualDjEnabled { get; set; }
    public bool ReconnectOnStreamDrop { get; set; }
    public bool AutomaticDeviceDetection { get; set; }
    public int ReconnectDelaySec { get; set; }
    public string Theme { get; set; }
    public int FontScalePercent { get; set; }
    public bool ShowAlbumArt { get; set; }
    public bool AutoSaveLayout { get; set; }
    public string LogLevel { get; set; }
    public string LogFilePath { get; set; }
    public int LogAutoCleanupDays { get; set; }
    public bool EnableExperimentalFeatures { get; set; }
    public bool ShowDebugInfo { get; set; }
    public bool DeveloperMode { get; set; }
    public bool AutoConnectOnStartup { get; set; }
    public string DefaultStreamServer { get; set; }
    public int DefaultStreamPort { get; set; }
    public int CrossfadeDurationSec { get; set; }
    public bool IntroOutroDetection { get; set; }
    public string DefaultRotationMode { get; set; }
    public string LibraryScanPaths { get; set; }
    public string LibraryFileTypeFilter { get; set; }
    public bool WatchFolders { get; set; }
    public int? WatchIntervalSeconds { get; set; }
    public string? WatchTargetPlaylist { get; set; }
    public int DefaultCooldownMinutes { get; set; }
    public int MaxRequestsPerHour { get; set; }
    public bool AutoApproveInLibrary { get; set; }
    public string DefaultMicProfile { get; set; }
    public double DefaultDuckingDepth { get; set; }
    public double DefaultEqLow { get; set; }
    public double DefaultEqMid { get; set; }
    public double DefaultEqHigh { get; set; }
    public double DefaultLimiterCeiling { get; set; }
    public string DefaultEncoderFormat { get; set; }
    public int DefaultEncoderBitrate { get; set; }
    public int DefaultEncoderSampleRate { get; set; }
    public string HotkeyPlayPause { get; set; }
    public string HotkeySkipTrack { get; set; }
    public string HotkeyMute { get; set; }
    public string HotkeyFadeAToB { get; set; }
    public string HotkeyFadeBToA { get; set; }
    public bool NotifyStreamDrop { get; set; }
    public bool NotifyEncoderError { get; set; }
    public bool NotifyRequestReceived { get; set; }
    public bool NotifyRecordingStarted { get; set; }
    public bool NotifyRecordingStopped { get; set; }
    public int SchedulerDefaultRetryCount { get; set; }
    public bool SchedulerVerboseLogging { get; set; }
    public string RecordingDefaultFormat { get; set; }
    public bool RecordingAutoSplit { get; set; }
    public int RecordingSplitIntervalMin { get; set; }
    public bool EnableLocalPin { get; set; }
    public string LocalPin { get; set; }
    public int SessionTimeoutMinutes { get; set; }
    public bool AutoCheckUpdates { get; set; }
    public string UpdateChannel { get; set; }
    public string ChatEmbedUrl { get; set; }

    /// <summary>
    /// Reads a value from the bag and returns defaultValue when the key is absent, the stored value
    /// is null, or it cannot become a T. A value stored by SetValue is returned only when its
    /// runtime type is T or derives from it. For example, SetValue("n", 5) then
    /// GetValue&lt;long&gt;("n", 0) yields 0, because a boxed int is not a long. Typed properties
    /// are never consulted, though after Load their keys are also in the bag as raw JSON.
    /// </summary>
    public T GetValue<T>(string key, T defaultValue)
    {
        // This first case covers objects put in by SetValue. It also covers T of JsonElement or
        // object, which match any entry loaded from the file as it stands.
        if (_values.TryGetValue(key, out var value) && value is T typed)
        {
            return typed;
        }

        // This second case covers entries read by Load, which are JsonElement. The element's raw
        // text is deserialized to T on every call, with no caching. A file entry "n": 5 gives 5
        // for GetValue<int> and 5.0 for GetValue<double>. GetValue<string> throws inside and falls
        // back to defaultValue.
        if (_values.TryGetValue(key, out var raw) && raw is JsonElement element)
        {
            try
            {
                var converted = JsonSerializer.Deserialize<T>(element.GetRawText());
                // A JSON null deserializes to null for a reference or nullable T, and that null is
                // replaced by defaultValue here.
                return converted ?? defaultValue;
            }
            catch
            {
                // Any conversion error, such as a string element read as a numeric T, ends in
                // defaultValue rather than an exception reaching the caller.
                return defaultValue;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Writes only to the in-memory bag, and nothing reaches disk until Save. A key that matches a
    /// typed property, such as "Theme", is overwritten by that property in Save. A later successful
    /// Load replaces the whole bag, dropping entries set here.
    /// </summary>
    public void SetValue<T>(string key, T value)
    {
        // The null-forgiving operator lets a null be stored. GetValue then returns its
        // defaultValue for that key, because null matches neither of its cases.
        _values[key] = value!;
    }

    /// <summary>
    /// Writes the bag and every typed property to _configFile as one JSON object. Bag entries are
    /// copied first and the typed properties assigned over them, so on a shared key the typed
    /// property is written. Bag entries with other keys, whether from SetValue or kept from the
    /// last Load, are written too, and a JsonElement serializes back as its original JSON.
    /// </summary>
    public void Save()
    {
        try
        {
            // Creates the parent folder on first save so WriteAllText does not fail with a
            // missing-directory error; a bare file name's folder is the current one.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_configFile))!);
            // Copying _values leaves the bag itself unchanged by the typed keys added here.
            // Nullable properties get fallbacks: a null AuthToken, LastUsername or
            // WatchTargetPlaylist becomes "", and a null WatchIntervalSeconds becomes 60. Those
            // nulls therefore do not survive a save and load.
            var payload = new Dictionary<string, object>(_values)
            {
                ["ApiBaseUrl"] = ApiBaseUrl,
                ["AuthToken"] = AuthToken ?? string.Empty,
                ["TokenExpiry"] = TokenExpiry,
                ["LastUsername"] = LastUsername ?? string.Empty,
                ["SelectedStationIds"] = SelectedStationIds,
                ["PlaybackDeviceId"] = PlaybackDeviceId,
                ["MicrophoneDeviceId"] = MicrophoneDeviceId,
                ["MasterBufferSize"] = MasterBufferSize,
                ["AudioLatencyMs"] = AudioLatencyMs,
                ["OutputSource"] = OutputSource,
                ["EnableDirectSound"] = EnableDirectSound,
                ["MaxRetries"] = MaxRetries,
                ["NowPlayingUpdates"] = NowPlayingUpdates,
                ["NowPlayingIntervalSec"] = NowPlayingIntervalSec,
                ["ListenerStatistics"] = ListenerStatistics,
                ["ListenerStatsIntervalSec"] = ListenerStatsIntervalSec,
                ["ConnectionTimeoutSec"] = ConnectionTimeoutSec,
                ["HeartbeatIntervalSec"] = HeartbeatIntervalSec,
                ["AutomaticFailover"] = AutomaticFailover,
                ["DjMode"] = DjMode,
                ["AutoDjEnabled"] = AutoDjEnabled,
                ["ManualDjEnabled"] = ManualDjEnabled,
                ["ReconnectOnStreamDrop"] = ReconnectOnStreamDrop,
                ["AutomaticDeviceDetection"] = AutomaticDeviceDetection,
                ["ReconnectDelaySec"] = ReconnectDelaySec,
                ["Theme"] = Theme,
                ["FontScalePercent"] = FontScalePercent,
                ["ShowAlbumArt"] = ShowAlbumArt,
                ["AutoSaveLayout"] = AutoSaveLayout,
                ["LogLevel"] = LogLevel,
                ["LogFilePath"] = LogFilePath,
                ["LogAutoCleanupDays"] = LogAutoCleanupDays,
                ["EnableExperimentalFeatures"] = EnableExperimentalFeatures,
                ["ShowDebugInfo"] = ShowDebugInfo,
                ["DeveloperMode"] = DeveloperMode,
                ["AutoConnectOnStartup"] = AutoConnectOnStartup,
                ["DefaultStreamServer"] = DefaultStreamServer,
                ["DefaultStreamPort"] = DefaultStreamPort,
                ["CrossfadeDurationSec"] = CrossfadeDurationSec,
                ["IntroOutroDetection"] = IntroOutroDetection,
                ["DefaultRotationMode"] = DefaultRotationMode,
                ["LibraryScanPaths"] = LibraryScanPaths,
                ["LibraryFileTypeFilter"] = LibraryFileTypeFilter,
                ["WatchFolders"] = WatchFolders,
                ["WatchIntervalSeconds"] = WatchIntervalSeconds ?? 60,
                ["WatchTargetPlaylist"] = WatchTargetPlaylist ?? string.Empty,
                ["DefaultCooldownMinutes"] = DefaultCooldownMinutes,
                ["MaxRequestsPerHour"] = MaxRequestsPerHour,
                ["AutoApproveInLibrary"] = AutoApproveInLibrary,
                ["DefaultMicProfile"] = DefaultMicProfile,
                ["DefaultDuckingDepth"] = DefaultDuckingDepth,
                ["DefaultEqLow"] = DefaultEqLow,
                ["DefaultEqMid"] = DefaultEqMid,
                ["DefaultEqHigh"] = DefaultEqHigh,
                ["DefaultLimiterCeiling"] = DefaultLimiterCeiling,
                ["DefaultEncoderFormat"] = DefaultEncoderFormat,
                ["DefaultEncoderBitrate"] = DefaultEncoderBitrate,
                ["DefaultEncoderSampleRate"] = DefaultEncoderSampleRate,
                ["HotkeyPlayPause"] = HotkeyPlayPause,
                ["HotkeySkipTrack"] = HotkeySkipTrack,
                ["HotkeyMute"] = HotkeyMute,
                ["HotkeyFadeAToB"] = HotkeyFadeAToB,
                ["HotkeyFadeBToA"] = HotkeyFadeBToA,
                ["NotifyStreamDrop"] = NotifyStreamDrop,
                ["NotifyEncoderError"] = NotifyEncoderError,
                ["NotifyRequestReceived"] = NotifyRequestReceived,
                ["NotifyRecordingStarted"] = NotifyRecordingStarted,
                ["NotifyRecordingStopped"] = NotifyRecordingStopped,
                ["SchedulerDefaultRetryCount"] = SchedulerDefaultRetryCount,
                ["SchedulerVerboseLogging"] = SchedulerVerboseLogging,
                ["RecordingDefaultFormat"] = RecordingDefaultFormat,
                ["RecordingAutoSplit"] = RecordingAutoSplit,
                ["RecordingSplitIntervalMin"] = RecordingSplitIntervalMin,
                ["EnableLocalPin"] = EnableLocalPin,
                ["LocalPin"] = LocalPin,
                ["SessionTimeoutMinutes"] = SessionTimeoutMinutes,
                ["AutoCheckUpdates"] = AutoCheckUpdates,
                ["UpdateChannel"] = UpdateChannel,
                ["ChatEmbedUrl"] = ChatEmbedUrl,
            };

            // Values are serialized by their runtime type: ints and doubles become numbers, bools
            // become true or false, TokenExpiry a string and SelectedStationIds an array. These
            // are the kinds Load's branches expect. WriteAllText replaces the whole file, so keys
            // in the old file that are not in the bag are dropped.
            File.WriteAllText(_configFile, JsonSerializer.Serialize(payload, _jsonOptions));
        }
        catch
        {
            // Keep the app resilient if disk persistence is unavailable.
        }
    }

    /// <summary>
    /// Reads _configFile and applies it over the current state. A missing file, an unreadable file,
    /// or content that is not a JSON object leaves everything as it was. Otherwise the bag is
    /// replaced by the file's keys, and each typed property whose key is present with a usable JSON
    /// kind is overwritten. Properties whose keys are absent keep their current values, which need
    /// not be the constructor defaults if Load or a setter ran before.
    /// </summary>
    public void Load()
    {
        // A missing file is not an error: the typed properties and the bag stay exactly as they
        // are.
        if (!File.Exists(_configFile))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(_configFile);
            // Deserializing into object values makes every entry a JsonElement, which is what
            // GetValue's conversion path and every branch below test for. A file holding just null
            // yields null, handled next. Anything other than a JSON object throws into the catch
            // before the bag is touched.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
            if (loaded is null)
            {
                return;
            }

            // The bag is cleared only after the file has parsed, so a failed read keeps the
            // previous entries. From here on, SetValue entries that are not in the file are lost.
            _values.Clear();
            foreach (var kv in loaded)
            {
                _values[kv.Key] = kv.Value;
            }

            // Each string setting is taken only when its element is a JSON string. A number, null
            // or other kind is skipped, and the property keeps its value.
            if (_values.TryGetValue("ApiBaseUrl", out var baseUrlRaw) && baseUrlRaw is JsonElement { ValueKind: JsonValueKind.String } baseUrlElement)
            {
                ApiBaseUrl = baseUrlElement.GetString() ?? ApiBaseUrl;
                // The check ignores case, so a stored URL containing the checked host text in any
                // capitalization is replaced by the default. The bag keeps the stored element, but
                // Save writes the property under the same key, so the replaced URL is what gets
                // saved.
                if (ApiBaseUrl.Contains("calmenex.example", StringComparison.OrdinalIgnoreCase))
                {
                    ApiBaseUrl = AppConstants.DefaultApiBaseUrl;
                }
            }

            // Save writes a null token as "", so a token that was null before saving loads back as
            // an empty string rather than null.
            if (_values.TryGetValue("AuthToken", out var tokenRaw) && tokenRaw is JsonElement { ValueKind: JsonValueKind.String } tokenElement)
            {
                AuthToken = tokenElement.GetString();
            }

            // Save writes TokenExpiry as a string, so only a string element is read here.
            if (_values.TryGetValue("TokenExpiry", out var tokenExpiryRaw) && tokenExpiryRaw is JsonElement { ValueKind: JsonValueKind.String } tokenExpiryElement)
            {
                // The parse result is discarded. Text that does not parse leaves expiry at
                // default(DateTime), which is still assigned, so an unreadable date resets the
                // expiry instead of keeping the earlier value.
                _ = DateTime.TryParse(tokenExpiryElement.GetString(), out var expiry);
                TokenExpiry = expiry;
            }

            if (_values.TryGetValue("LastUsername", out var usernameRaw) && usernameRaw is JsonElement { ValueKind: JsonValueKind.String } usernameElement)
            {
                LastUsername = usernameElement.GetString();
            }

            // Requires a JSON array. An array holding anything other than strings throws during
            // deserialization, and the catch then leaves every later property unread.
            if (_values.TryGetValue("SelectedStationIds", out var stationsRaw) && stationsRaw is JsonElement { ValueKind: JsonValueKind.Array } stationsElement)
            {
                SelectedStationIds = JsonSerializer.Deserialize<List<string>>(stationsElement.GetRawText()) ?? new List<string>();
            }

            if (_values.TryGetValue("PlaybackDeviceId", out var playbackDeviceRaw) && playbackDeviceRaw is JsonElement { ValueKind: JsonValueKind.String } playbackDeviceElement)
            {
                PlaybackDeviceId = playbackDeviceElement.GetString() ?? string.Empty;
            }

            if (_values.TryGetValue("MicrophoneDeviceId", out var microphoneDeviceRaw) && microphoneDeviceRaw is JsonElement { ValueKind: JsonValueKind.String } microphoneDeviceElement)
            {
                MicrophoneDeviceId = microphoneDeviceElement.GetString() ?? string.Empty;
            }

            // Numeric and boolean branches check only that the entry is a JsonElement, not its
            // kind. Deserialize throws for a token of the wrong kind, such as "8192" in quotes or
            // null. Control then jumps to the catch: properties already set keep their loaded
            // values, and every property after the failing one keeps its earlier value.
            if (_values.TryGetValue("MasterBufferSize", out var bufferRaw) && bufferRaw is JsonElement bufferElement)
            {
                MasterBufferSize = JsonSerializer.Deserialize<int>(bufferElement.GetRawText());
            }

            if (_values.TryGetValue("AudioLatencyMs", out var latencyRaw) && latencyRaw is JsonElement latencyElement)
            {
                AudioLatencyMs = JsonSerializer.Deserialize<int>(latencyElement.GetRawText());
            }

            // For a string element GetString returns the stored text, so an empty string in the
            // file is taken as is and not replaced by the fallback.
            if (_values.TryGetValue("OutputSource", out var outputSourceRaw) && outputSourceRaw is JsonElement { ValueKind: JsonValueKind.String } outputSourceElement)
            {
                OutputSource = outputSourceElement.GetString() ?? "mixer";
            }

            // A bool accepts only the JSON literals true and false. Values such as 0, 1 or "true"
            // throw and end the load as described for the numeric branches.
            if (_values.TryGetValue("EnableDirectSound", out var directSoundRaw) && directSoundRaw is JsonElement directSoundElement)
            {
                EnableDirectSound = JsonSerializer.Deserialize<bool>(directSoundElement.GetRawText());
            }

            if (_values.TryGetValue("MaxRetries", out var retriesRaw) && retriesRaw is JsonElement retriesElement)
            {
                MaxRetries = JsonSerializer.Deserialize<int>(retriesElement.GetRawText());
            }

            if (_values.TryGetValue("NowPlayingUpdates", out var nowPlayingRaw) && nowPlayingRaw is JsonElement nowPlayingElement)
            {
                NowPlayingUpdates = JsonSerializer.Deserialize<bool>(nowPlayingElement.GetRawText());
            }

            if (_values.TryGetValue("NowPlayingIntervalSec", out var nowPlayingIntervalRaw) && nowPlayingIntervalRaw is JsonElement nowPlayingIntervalElement)
            {
                NowPlayingIntervalSec = JsonSerializer.Deserialize<int>(nowPlayingIntervalElement.GetRawText());
            }

            if (_values.TryGetValue("ListenerStatistics", out var listenerRaw) && listenerRaw is JsonElement listenerElement)
            {
                ListenerStatistics = JsonSerializer.Deserialize<bool>(listenerElement.GetRawText());
            }

            if (_values.TryGetValue("ListenerStatsIntervalSec", out var listenerIntervalRaw) && listenerIntervalRaw is JsonElement listenerIntervalElement)
            {
                ListenerStatsIntervalSec = JsonSerializer.Deserialize<int>(listenerIntervalElement.GetRawText());
            }

            if (_values.TryGetValue("ConnectionTimeoutSec", out var timeoutRaw) && timeoutRaw is JsonElement timeoutElement)
            {
                ConnectionTimeoutSec = JsonSerializer.Deserialize<int>(timeoutElement.GetRawText());
            }

            if (_values.TryGetValue("HeartbeatIntervalSec", out var heartbeatRaw) && heartbeatRaw is JsonElement heartbeatElement)
            {
                HeartbeatIntervalSec = JsonSerializer.Deserialize<int>(heartbeatElement.GetRawText());
            }

            if (_values.TryGetValue("AutomaticFailover", out var failoverRaw) && failoverRaw is JsonElement failoverElement)
            {
                AutomaticFailover = JsonSerializer.Deserialize<bool>(failoverElement.GetRawText());
            }

            // The stored text is taken without comparison to any set of modes. AutoDjEnabled and
            // ManualDjEnabled are read separately, and nothing here relates them to this value.
            if (_values.TryGetValue("DjMode", out var djModeRaw) && djModeRaw is JsonElement { ValueKind: JsonValueKind.String } djModeElement)
            {
                DjMode = djModeElement.GetString() ?? "auto";
            }

            if (_values.TryGetValue("AutoDjEnabled", out var autoDjRaw) && autoDjRaw is JsonElement autoDjElement)
            {
                AutoDjEnabled = JsonSerializer.Deserialize<bool>(autoDjElement.GetRawText());
            }

            if (_values.TryGetValue("ManualDjEnabled", out var manualDjRaw) && manualDjRaw is JsonElement manualDjElement)
            {
                ManualDjEnabled = JsonSerializer.Deserialize<bool>(manualDjElement.GetRawText());
            }

            if (_values.TryGetValue("ReconnectOnStreamDrop", out var reconnectRaw) && reconnectRaw is JsonElement reconnectElement)
            {
                ReconnectOnStreamDrop = JsonSerializer.Deserialize<bool>(reconnectElement.GetRawText());
            }

            if (_values.TryGetValue("AutomaticDeviceDetection", out var autoDetectRaw) && autoDetectRaw is JsonElement autoDetectElement)
            {
                AutomaticDeviceDetection = JsonSerializer.Deserialize<bool>(autoDetectElement.GetRawText());
            }

            if (_values.TryGetValue("ReconnectDelaySec", out var reconnectDelayRaw) && reconnectDelayRaw is JsonElement reconnectDelayElement)
            {
                ReconnectDelaySec = JsonSerializer.Deserialize<int>(reconnectDelayElement.GetRawText());
            }

            if (_values.TryGetValue("Theme", out var themeRaw) && themeRaw is JsonElement { ValueKind: JsonValueKind.String } themeElement)
            {
                Theme = themeElement.GetString() ?? "Dark";
            }

            if (_values.TryGetValue("FontScalePercent", out var fontScaleRaw) && fontScaleRaw is JsonElement fontScaleElement)
            {
                FontScalePercent = JsonSerializer.Deserialize<int>(fontScaleElement.GetRawText());
            }

            if (_values.TryGetValue("ShowAlbumArt", out var albumArtRaw) && albumArtRaw is JsonElement albumArtElement)
            {
                ShowAlbumArt = JsonSerializer.Deserialize<bool>(albumArtElement.GetRawText());
            }

            if (_values.TryGetValue("AutoSaveLayout", out var autoSaveRaw) && autoSaveRaw is JsonElement autoSaveElement)
            {
                AutoSaveLayout = JsonSerializer.Deserialize<bool>(autoSaveElement.GetRawText());
            }

            if (_values.TryGetValue("LogLevel", out var logLevelRaw) && logLevelRaw is JsonElement { ValueKind: JsonValueKind.String } logLevelElement)
            {
                LogLevel = logLevelElement.GetString() ?? "Info";
            }

            if (_values.TryGetValue("LogFilePath", out var logPathRaw) && logPathRaw is JsonElement { ValueKind: JsonValueKind.String } logPathElement)
            {
                LogFilePath = logPathElement.GetString() ?? "";
            }

            if (_values.TryGetValue("LogAutoCleanupDays", out var cleanupRaw) && cleanupRaw is JsonElement cleanupElement)
            {
                LogAutoCleanupDays = JsonSerializer.Deserialize<int>(cleanupElement.GetRawText());
            }

            if (_values.TryGetValue("EnableExperimentalFeatures", out var experimentalRaw) && experimentalRaw is JsonElement experimentalElement)
            {
                EnableExperimentalFeatures = JsonSerializer.Deserialize<bool>(experimentalElement.GetRawText());
            }

            if (_values.TryGetValue("ShowDebugInfo", out var debugRaw) && debugRaw is JsonElement debugElement)
            {
                ShowDebugInfo = JsonSerializer.Deserialize<bool>(debugElement.GetRawText());
            }

            if (_values.TryGetValue("DeveloperMode", out var devRaw) && devRaw is JsonElement devElement)
            {
                DeveloperMode = JsonSerializer.Deserialize<bool>(devElement.GetRawText());
            }

            if (_values.TryGetValue("AutoConnectOnStartup", out var autoConnectRaw) && autoConnectRaw is JsonElement autoConnectElement)
            {
                AutoConnectOnStartup = JsonSerializer.Deserialize<bool>(autoConnectElement.GetRawText());
            }

            if (_values.TryGetValue("DefaultStreamServer", out var serverRaw) && serverRaw is JsonElement { ValueKind: JsonValueKind.String } serverElement)
            {
                DefaultStreamServer = serverElement.GetString() ?? "";
            }

            if (_values.TryGetValue("DefaultStreamPort", out var portRaw) && portRaw is JsonElement portElement)
            {
                DefaultStreamPort = JsonSerializer.Deserialize<int>(portElement.GetRawText());
            }

            if (_values.TryGetValue("CrossfadeDurationSec", out var crossfadeRaw) && crossfadeRaw is JsonElement crossfadeElement)
            {
                CrossfadeDurationSec = JsonSerializer.Deserialize<int>(crossfadeElement.GetRawText());
            }

            if (_values.TryGetValue("IntroOutroDetection", out var introOutroRaw) && introOutroRaw is JsonElement introOutroElement)
            {
                IntroOutroDetection = JsonSerializer.Deserialize<bool>(introOutroElement.GetRawText());
            }

            if (_values.TryGetValue("DefaultRotationMode", out var rotationRaw) && rotationRaw is JsonElement { ValueKind: JsonValueKind.String } rotationElement)
            {
                DefaultRotationMode = rotationElement.GetString() ?? "Sequential";
            }

            if (_values.TryGetValue("LibraryScanPaths", out var scanPathsRaw) && scanPathsRaw is JsonElement { ValueKind: JsonValueKind.String } scanPathsElement)
            {
                LibraryScanPaths = scanPathsElement.GetString() ?? "";
            }

            if (_values.TryGetValue("LibraryFileTypeFilter", out var fileTypeRaw) && fileTypeRaw is JsonElement { ValueKind: JsonValueKind.String } fileTypeElement)
            {
                LibraryFileTypeFilter = fileTypeElement.GetString() ?? "";
            }

            if (_values.TryGetValue("WatchFolders", out var watchRaw) && watchRaw is JsonElement watchElement)
            {
                WatchFolders = JsonSerializer.Deserialize<bool>(watchElement.GetRawText());
            }

            // Uses int? so a JSON null gives null instead of throwing as the int branches do. A
            // number still fills it, and Save writes 60 back in place of a null.
            if (_values.TryGetValue("WatchIntervalSeconds", out var watchIntervalRaw) && watchIntervalRaw is JsonElement watchIntervalElement)
            {
                WatchIntervalSeconds = JsonSerializer.Deserialize<int?>(watchIntervalElement.GetRawText());
            }

            // A non-string element, null included, leaves the property unchanged. The empty string
            // that Save writes for null comes back as "".
            if (_values.TryGetValue("WatchTargetPlaylist", out var watchPlaylistRaw) && watchPlaylistRaw is JsonElement { ValueKind: JsonValueKind.String } watchPlaylistElement)
            {
                WatchTargetPlaylist = watchPlaylistElement.GetString();
            }

            if (_values.TryGetValue("DefaultCooldownMinutes", out var cooldownRaw) && cooldownRaw is JsonElement cooldownElement)
            {
                DefaultCooldownMinutes = JsonSerializer.Deserialize<int>(cooldownElement.GetRawText());
            }

            if (_values.TryGetValue("MaxRequestsPerHour", out var maxReqRaw) && maxReqRaw is JsonElement maxReqElement)
            {
                MaxRequestsPerHour = JsonSerializer.Deserialize<int>(maxReqElement.GetRawText());
            }

            if (_values.TryGetValue("AutoApproveInLibrary", out var autoApproveRaw) && autoApproveRaw is JsonElement autoApproveElement)
            {
                AutoApproveInLibrary = JsonSerializer.Deserialize<bool>(autoApproveElement.GetRawText());
            }

            if (_values.TryGetValue("DefaultMicProfile", out var micProfileRaw) && micProfileRaw is JsonElement { ValueKind: JsonValueKind.String } micProfileElement)
            {
                DefaultMicProfile = micProfileElement.GetString() ?? "Default";
            }

            // The double branches accept any JSON number, integers included, so whole-number
            // values such as the defaults 50 and -2 round-trip as 50.0 and -2.0.
            if (_values.TryGetValue("DefaultDuckingDepth", out var duckingRaw) && duckingRaw is JsonElement duckingElement)
            {
                DefaultDuckingDepth = JsonSerializer.Deserialize<double>(duckingElement.GetRawText());
            }

            if (_values.TryGetValue("DefaultEqLow", out var eqLowRaw) && eqLowRaw is JsonElement eqLowElement)
            {
                DefaultEqLow = JsonSerializer.Deserialize<double>(eqLowElement.GetRawText());
            }

            if (_values.TryGetValue("DefaultEqMid", out var eqMidRaw) && eqMidRaw is JsonElement eqMidElement)
            {
                DefaultEqMid = JsonSerializer.Deserialize<double>(eqMidElement.GetRawText());
            }

            if (_values.TryGetValue("DefaultEqHigh", out var eqHighRaw) && eqHighRaw is JsonElement eqHighElement)
            {
                DefaultEqHigh = JsonSerializer.Deserialize<double>(eqHighElement.GetRawText());
            }

            if (_values.TryGetValue("DefaultLimiterCeiling", out var limiterRaw) && limiterRaw is JsonElement limiterElement)
            {
                DefaultLimiterCeiling = JsonSerializer.Deserialize<double>(limiterElement.GetRawText());
            }

            if (_values.TryGetValue("DefaultEncoderFormat", out var encFormatRaw) && encFormatRaw is JsonElement { ValueKind: JsonValueKind.String } encFormatElement)
            {
                DefaultEncoderFormat = encFormatElement.GetString() ?? "MP3";
            }

            if (_values.TryGetValue("DefaultEncoderBitrate", out var encBitrateRaw) && encBitrateRaw is JsonElement encBitrateElement)
            {
                DefaultEncoderBitrate = JsonSerializer.Deserialize<int>(encBitrateElement.GetRawText());
            }

            if (_values.TryGetValue("DefaultEncoderSampleRate", out var encSampleRaw) && encSampleRaw is JsonElement encSampleElement)
            {
                DefaultEncoderSampleRate = JsonSerializer.Deserialize<int>(encSampleElement.GetRawText());
            }

            // Hotkey text is kept as stored, with no parsing into keys here, so any combination
            // string in the file becomes the property unchanged.
            if (_values.TryGetValue("HotkeyPlayPause", out var hkPlayRaw) && hkPlayRaw is JsonElement { ValueKind: JsonValueKind.String } hkPlayElement)
            {
                HotkeyPlayPause = hkPlayElement.GetString() ?? "Space";
            }

            if (_values.TryGetValue("HotkeySkipTrack", out var hkSkipRaw) && hkSkipRaw is JsonElement { ValueKind: JsonValueKind.String } hkSkipElement)
            {
                HotkeySkipTrack = hkSkipElement.GetString() ?? "Ctrl+Right";
            }

            if (_values.TryGetValue("HotkeyMute", out var hkMuteRaw) && hkMuteRaw is JsonElement { ValueKind: JsonValueKind.String } hkMuteElement)
            {
                HotkeyMute = hkMuteElement.GetString() ?? "Ctrl+M";
            }

            if (_values.TryGetValue("HotkeyFadeAToB", out var hkFadeAToBRaw) && hkFadeAToBRaw is JsonElement { ValueKind: JsonValueKind.String } hkFadeAToBElement)
            {
                HotkeyFadeAToB = hkFadeAToBElement.GetString() ?? "F5";
            }

            if (_values.TryGetValue("HotkeyFadeBToA", out var hkFadeBToARaw) && hkFadeBToARaw is JsonElement { ValueKind: JsonValueKind.String } hkFadeBToAElement)
            {
                HotkeyFadeBToA = hkFadeBToAElement.GetString() ?? "F6";
            }

            if (_values.TryGetValue("NotifyStreamDrop", out var streamDropRaw) && streamDropRaw is JsonElement streamDropElement)
            {
                NotifyStreamDrop = JsonSerializer.Deserialize<bool>(streamDropElement.GetRawText());
            }

            if (_values.TryGetValue("NotifyEncoderError", out var encoderErrorRaw) && encoderErrorRaw is JsonElement encoderErrorElement)
            {
                NotifyEncoderError = JsonSerializer.Deserialize<bool>(encoderErrorElement.GetRawText());
            }

            if (_values.TryGetValue("NotifyRequestReceived", out var requestReceivedRaw) && requestReceivedRaw is JsonElement requestReceivedElement)
            {
                NotifyRequestReceived = JsonSerializer.Deserialize<bool>(requestReceivedElement.GetRawText());
            }

            if (_values.TryGetValue("NotifyRecordingStarted", out var recordingStartedRaw) && recordingStartedRaw is JsonElement recordingStartedElement)
            {
                NotifyRecordingStarted = JsonSerializer.Deserialize<bool>(recordingStartedElement.GetRawText());
            }

            if (_values.TryGetValue("NotifyRecordingStopped", out var recordingStoppedRaw) && recordingStoppedRaw is JsonElement recordingStoppedElement)
            {
                NotifyRecordingStopped = JsonSerializer.Deserialize<bool>(recordingStoppedElement.GetRawText());
            }

            if (_values.TryGetValue("SchedulerDefaultRetryCount", out var schedulerRetryRaw) && schedulerRetryRaw is JsonElement schedulerRetryElement)
            {
                SchedulerDefaultRetryCount = JsonSerializer.Deserialize<int>(schedulerRetryElement.GetRawText());
            }

            if (_values.TryGetValue("SchedulerVerboseLogging", out var schedulerVerboseRaw) && schedulerVerboseRaw is JsonElement schedulerVerboseElement)
            {
                SchedulerVerboseLogging = JsonSerializer.Deserialize<bool>(schedulerVerboseElement.GetRawText());
            }

            if (_values.TryGetValue("RecordingDefaultFormat", out var recordingFormatRaw) && recordingFormatRaw is JsonElement { ValueKind: JsonValueKind.String } recordingFormatElement)
            {
                RecordingDefaultFormat = recordingFormatElement.GetString() ?? "WAV";
            }

            if (_values.TryGetValue("RecordingAutoSplit", out var autoSplitRaw) && autoSplitRaw is JsonElement autoSplitElement)
            {
                RecordingAutoSplit = JsonSerializer.Deserialize<bool>(autoSplitElement.GetRawText());
            }

            if (_values.TryGetValue("RecordingSplitIntervalMin", out var splitIntervalRaw) && splitIntervalRaw is JsonElement splitIntervalElement)
            {
                RecordingSplitIntervalMin = JsonSerializer.Deserialize<int>(splitIntervalElement.GetRawText());
            }

            if (_values.TryGetValue("EnableLocalPin", out var localPinEnabledRaw) && localPinEnabledRaw is JsonElement localPinEnabledElement)
            {
                EnableLocalPin = JsonSerializer.Deserialize<bool>(localPinEnabledElement.GetRawText());
            }

            // EnableLocalPin and LocalPin are read independently, so an enabled flag paired with
            // an empty PIN is loaded as is.
            if (_values.TryGetValue("LocalPin", out var localPinRaw) && localPinRaw is JsonElement { ValueKind: JsonValueKind.String } localPinElement)
            {
                LocalPin = localPinElement.GetString() ?? "";
            }

            if (_values.TryGetValue("SessionTimeoutMinutes", out var sessionTimeoutRaw) && sessionTimeoutRaw is JsonElement sessionTimeoutElement)
            {
                SessionTimeoutMinutes = JsonSerializer.Deserialize<int>(sessionTimeoutElement.GetRawText());
            }

            if (_values.TryGetValue("AutoCheckUpdates", out var autoCheckUpdatesRaw) && autoCheckUpdatesRaw is JsonElement autoCheckUpdatesElement)
            {
                AutoCheckUpdates = JsonSerializer.Deserialize<bool>(autoCheckUpdatesElement.GetRawText());
            }

            if (_values.TryGetValue("UpdateChannel", out var updateChannelRaw) && updateChannelRaw is JsonElement { ValueKind: JsonValueKind.String } updateChannelElement)
            {
                UpdateChannel = updateChannelElement.GetString() ?? "Stable";
            }

            // This is the last branch. Once it completes, every typed property present in the file
            // with a usable kind has been applied. No ranges are checked, so a stored zero or
            // negative interval is taken as is.
            if (_values.TryGetValue("ChatEmbedUrl", out var chatEmbedRaw) && chatEmbedRaw is JsonElement { ValueKind: JsonValueKind.String } chatEmbedElement)
            {
                ChatEmbedUrl = chatEmbedElement.GetString() ?? "";
            }
        }
        catch
        {
            // If we cannot parse settings, still use defaults.
        }
    }
}
