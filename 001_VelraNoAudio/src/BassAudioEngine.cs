/*
 * Plays one audio file through BASS, either straight to the output device or as a decoding source
 * that a mixer bus pulls from. Every instance shares a once-per-process BASS initialisation.
 * LoadAsync frees the previous stream, opens the new one, installs a three-band EQ, applies volume
 * and tries to register the stream with the bus. Play starts it; if the bus refused the stream,
 * Play reopens the file as a normal stream and hands it to the bus as a direct source. A 100 ms
 * timer then polls position and levels and raises PositionChanged and PlaybackEnded; _lock guards
 * the playback state that the timer thread and callers share.
 */
using ManagedBass;
using ManagedBass.Fx;
using VelraNo.Core.Abstractions;
using System.Timers;
using Timer = System.Timers.Timer;

namespace VelraNo.Audio;

public sealed class BassAudioEngine : IAudioEngine
{
    /// <summary>
    /// Shared by all instances: initialisation is tried once per process and a failure is
    /// remembered, so later constructors throw without retrying.
    /// </summary>
    private static readonly object InitLock = new();
    private static bool _initAttempted;
    private static bool _available;
    /// <summary>
    /// The mixer bus builds the same path, so both classes append to one log file in the temp
    /// directory.
    /// </summary>
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "mixerbus.log");

    private readonly Timer _timer;
    private readonly IMixerBus? _bus;
    private readonly string? _sourceName;
    private readonly object _lock = new();

    /// <summary>
    /// BASS handle of the loaded file; 0 means nothing is loaded, and each BASS call here checks
    /// for it first.
    /// </summary>
    private int _stream;
    private TimeSpan _duration;
    /// <summary>
    /// Cached position, refreshed by the Position getter and Poll and set directly by Stop and
    /// Seek.
    /// </summary>
    private TimeSpan _position;
    private double _volume = 1.0;
    private bool _isMuted;
    private bool _isPlaying;
    private string? _currentFile;
    private double _level;
    private double _levelLeft;
    private double _levelRight;
    private bool _sourceAdded;

    private float _eqBass;
    private float _eqMid;
    private float _eqTreble;
    /// <summary>
    /// Effects attached to the current stream; ApplyEq retunes them in place, InstallEq replaces
    /// them and FreeEqHandles empties the array.
    /// </summary>
    private BQFEffect[] _eqEffects = [];

    public BassAudioEngine(IMixerBus? bus = null, string? sourceName = null)
    {
        _bus = bus;
        _sourceName = sourceName;

        // A failed initialisation surfaces as this exception, which AudioEngineFactory catches to
        // fall back to the simulated engine.
        EnsureBassInitialized();
        if (!_available)
            throw new InvalidOperationException("BASS is not available on this system.");

        // Elapsed fires on a thread-pool thread, so Poll runs alongside caller threads and takes
        // _lock for everything it touches.
        _timer = new Timer(100);
        _timer.Elapsed += (_, _) => Poll();
    }
    public string? CurrentFile => _currentFile;

    public TimeSpan Duration => _duration;

    public TimeSpan Position
    {
        get
        {
            lock (_lock)
            {
                if (_stream != 0)
                {
                    // Reads the live byte position from BASS and converts it to seconds, so the
                    // value is current even between polls.
                    var pos = Bass.ChannelGetPosition(_stream, PositionFlags.Bytes);
                    _position = TimeSpan.FromSeconds(Bass.ChannelBytes2Seconds(_stream, pos));
                }
                return _position;
            }
        }
        // Going through Seek means assigned positions are clamped to the range zero to the
        // duration.
        set => Seek(value);
    }

    public bool IsPlaying
    {
        get { lock (_lock) return _isPlaying; }
    }

    public double Volume
    {
        get => _volume;
        // Values outside 0 to 1 are pinned, e.g. 1.5 becomes 1.0, before being sent to the bus or
        // channel.
        set { _volume = Math.Clamp(value, 0.0, 1.0); ApplyVolume(); }
    }

    public bool IsMuted
    {
        get => _isMuted;
        set { _isMuted = value; ApplyVolume(); }
    }

    /// <summary>Sets EQ gains in dB (clamped to +/- 12.0) on peaking bands at 120 Hz, 1000 Hz and 6000 Hz.</summary>
    public void SetEq(double bassDb, double midDb, double trebleDb)
    {
        lock (_lock)
        {
            // Each gain is clamped, e.g. 15 dB becomes 12 and -20 dB becomes -12; the values are
            // kept even with no stream, so the next InstallEq uses them.
            _eqBass = (float)Math.Clamp(bassDb, -12.0, 12.0);
            _eqMid = (float)Math.Clamp(midDb, -12.0, 12.0);
            _eqTreble = (float)Math.Clamp(trebleDb, -12.0, 12.0);
            // Only retunes existing effects; without a loaded stream the stored gains wait for the
            // next load.
            ApplyEq();
        }
    }

    private void ApplyEq()
    {
        if (_stream == 0) return;
        var centers = new[] { 120f, 1000f, 6000f };
        var gains = new[] { _eqBass, _eqMid, _eqTreble };
        // The length check makes this a no-op when FreeEqHandles has left the array empty.
        for (var i = 0; i < _eqEffects.Length && i < 3; i++)
        {
            _eqEffects[i].Center = centers[i];
            _eqEffects[i].Gain = gains[i];
        }
    }

    private void InstallEq()
    {
        // Previous effects are disposed before new ones are created, so a stream never carries two
        // sets.
        FreeEqHandles();
        if (_stream == 0) return;

        var centers = new[] { 120f, 1000f, 6000f };
        var gains = new[] { _eqBass, _eqMid, _eqTreble };
        var effects = new BQFEffect[3];
        for (var i = 0; i < 3; i++)
        {
            var fx = new BQFEffect
            {
                EffectType = BQFType.PeakingEQ,
                Center = centers[i],
                Gain = gains[i],
                Q = 1.0,
                Channels = FXChannelFlags.All
            };
            // The effect objects are kept so ApplyEq can retune them and FreeEqHandles can dispose
            // them later.
            fx.ApplyOn(_stream);
            effects[i] = fx;
        }
        _eqEffects = effects;
    }

    private void FreeEqHandles()
    {
        foreach (var fx in _eqEffects)
        {
            // Dispose errors are swallowed so one failing effect cannot stop the stream from being
            // freed.
            try { fx.Dispose(); } catch { }
        }
        _eqEffects = Array.Empty<BQFEffect>();
    }

    public double Level
    {
        get { lock (_lock) return _level; }
    }

    public double LevelLeft
    {
        get { lock (_lock) return _levelLeft; }
    }

    public double LevelRight
    {
        get { lock (_lock) return _levelRight; }
    }

    public event EventHandler<PositionChangedEventArgs>? PositionChanged;
    public event EventHandler? PlaybackEnded;

    public Task LoadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            FreeStream();
            // When the mixer is usable the stream is opened for decoding so the mixer pulls its
            // data; otherwise it plays on the device itself.
            var flags = UseMixer ? BassFlags.Decode : BassFlags.Default;
            _stream = Bass.CreateStream(filePath, 0, 0, flags);
            System.IO.File.AppendAllText(LogPath, $"[BassAudioEngine] LoadAsync flags=0x{flags:X} stream=0x{_stream:X8} err={Bass.LastError}{Environment.NewLine}");
            // The previous stream is already freed here, so on failure _stream stays 0 while
            // _currentFile still names the earlier file.
            if (_stream == 0)
                throw new InvalidOperationException($"BASS could not open file: {filePath} (error {Bass.LastError})");
            _currentFile = filePath;
            // Length in bytes converted to seconds, e.g. a stream BASS reports as 180 s gives a
            // 3:00 duration.
            _duration = TimeSpan.FromSeconds(Bass.ChannelBytes2Seconds(_stream, Bass.ChannelGetLength(_stream)));
            _position = TimeSpan.Zero;
            InstallEq();
            ApplyVolume();
            // Reset per load; AddSource returns false when the bus is not ready or the handle is
            // 0, and Play then takes the fallback path.
            _sourceAdded = false;
            if (_bus != null && _sourceName != null)
                _sourceAdded = _bus.AddSource(_sourceName, _stream);
        }
        // Raised after the lock is released so handlers can call back into the engine.
        RaisePosition();
        return Task.CompletedTask;
    }

    public void Play()
    {
        lock (_lock)
        {
            // Nothing is done when no file is loaded or playback is already running.
            if (_stream == 0 || _isPlaying) return;
            if (UseMixer)
            {
                // A decoding stream the mixer did not accept cannot reach the device, so it is
                // replaced by a normal stream that the bus only taps as a direct source.
                if (!_sourceAdded)
                {
                    System.IO.File.AppendAllText(LogPath, $"[BassAudioEngine] Play fallback for {_sourceName}: {_currentFile}{Environment.NewLine}");
                    // The fallback carries the earlier stream's position over, so a resume or a seek
                    // made while paused is not lost when that stream is freed.
                    var resumeAt = Bass.ChannelGetPosition(_stream, PositionFlags.Bytes);
                    FreeStream();
                    _stream = Bass.CreateStream(_currentFile!, 0, 0, BassFlags.Default);
                    if (_stream == 0)
                    {
                        System.IO.File.AppendAllText(LogPath, $"[BassAudioEngine] Play fallback CreateStream failed err={Bass.LastError}{Environment.NewLine}");
                        // On this failure the old stream is already freed, _isPlaying stays false
                        // and the timer is not started.
                        return;
                    }
                    Bass.ChannelSetPosition(_stream, resumeAt, PositionFlags.Bytes);
                    _duration = TimeSpan.FromSeconds(Bass.ChannelBytes2Seconds(_stream, Bass.ChannelGetLength(_stream)));
                    InstallEq();
                    ApplyVolume();
                    var ok = Bass.ChannelPlay(_stream);
                    System.IO.File.AppendAllText(LogPath, $"[BassAudioEngine] Play fallback ChannelPlay={ok} err={Bass.LastError}{Environment.NewLine}");
                    // The null-forgiving operators hold because UseMixer is true only with a ready
                    // bus and a source name.
                    _bus!.AddDirectSource(_sourceName!, _stream);
                }
                else
                {
                    Bass.ChannelPlay(_stream);
                }
            }
            else if (!Bass.ChannelPlay(_stream))
            {
                // A refused direct play leaves _isPlaying false and the timer stopped.
                System.IO.File.AppendAllText(LogPath, $"[BassAudioEngine] Play direct failed err={Bass.LastError}{Environment.NewLine}");
                return;
            }
            _isPlaying = true;
            System.IO.File.AppendAllText(LogPath, $"[BassAudioEngine] Play succeeded for {_sourceName}{Environment.NewLine}");
        }
        // Started outside the lock; Poll begins within about 100 ms.
        _timer.Start();
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (_stream == 0 || !_isPlaying) return;
            // Pausing keeps the stream position, so a later Play resumes from it.
            Bass.ChannelPause(_stream);
            _isPlaying = false;
        }
        _timer.Stop();
        RaisePosition();
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_stream != 0)
            {
                Bass.ChannelStop(_stream);
                // Unlike FreeStream, Stop keeps the stream loaded and only rewinds it to the
                // start.
                Bass.ChannelSetPosition(_stream, 0, PositionFlags.Bytes);
            }
            _isPlaying = false;
            _position = TimeSpan.Zero;
            _level = 0;
        }
        _timer.Stop();
        RaisePosition();
    }

    public void Seek(TimeSpan position)
    {
        lock (_lock)
        {
            if (_stream == 0) return;
            // Out-of-range targets are pinned, e.g. with a 3:00 duration a seek to -5 s goes to 0
            // and one to 3:30 goes to 3:00.
            var clamped = position < TimeSpan.Zero ? TimeSpan.Zero : position;
            if (clamped > _duration) clamped = _duration;
            var bytes = Bass.ChannelSeconds2Bytes(_stream, clamped.TotalSeconds);
            Bass.ChannelSetPosition(_stream, bytes, PositionFlags.Bytes);
            _position = clamped;
        }
        RaisePosition();
    }

    public void Dispose()
    {
        _timer.Stop();
        // FreeStream also takes the source off the bus, so a disposed engine leaves nothing
        // registered there.
        lock (_lock) FreeStream();
        _timer.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Evaluated on each use, so the bus becoming ready or not between load and play changes the
    /// path taken.
    /// </summary>
    private bool UseMixer => _bus is { IsReady: true } && _sourceName is not null;

    private void ApplyVolume()
    {
        // Muting sends 0 while keeping _volume, so unmuting restores the earlier level.
        var effective = _isMuted ? 0f : (float)_volume;
        // Mixer inputs get their volume through the bus; a stream playing on its own, including
        // the direct fallback, gets it on the channel.
        if (UseMixer && _sourceAdded)
        {
            _bus!.SetSourceVolume(_sourceName!, effective);
            return;
        }
        if (_stream != 0)
            Bass.ChannelSetAttribute(_stream, ChannelAttribute.Volume, effective);
    }

    private void Poll()
    {
        bool ended;
        double left;
        double right;
        double level;
        lock (_lock)
        {
            // Returns early when paused or empty, since Elapsed may still fire once after the
            // timer is stopped.
            if (!_isPlaying || _stream == 0) return;
            var pos = Bass.ChannelGetPosition(_stream, PositionFlags.Bytes);
            _position = TimeSpan.FromSeconds(Bass.ChannelBytes2Seconds(_stream, pos));
            // BASS packs the left level in the low 16 bits and the right in the high 16; dividing
            // by 32768 maps each to about 0 to 1, e.g. 16384 gives 0.5.
            var lv = Bass.ChannelGetLevel(_stream);
            var lvL = lv & 0xFFFF;
            var lvR = (lv >> 16) & 0xFFFF;
            left = lvL / 32768.0;
            right = lvR / 32768.0;
            level = Math.Max(left, right);
            _level = level;
            _levelLeft = left;
            _levelRight = right;
            // An unknown length of zero relies only on BASS reporting the channel stopped.
            ended = Bass.ChannelIsActive(_stream) == PlaybackState.Stopped || (_duration > TimeSpan.Zero && _position >= _duration);
        }
        RaisePosition(left, right);
        if (ended)
        {
            // The timer is stopped under the lock, so a Play from another thread after it keeps its
            // timer.
            lock (_lock)
            {
                _isPlaying = false;
                _level = 0;
                _timer.Stop();
            }
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Pause, Stop, Seek and Load pass no per-channel levels, so only Poll reports measured left
    /// and right values.
    /// </summary>
    private void RaisePosition(double levelLeft = 0, double levelRight = 0)
    {
        PositionChangedEventArgs args;
        lock (_lock)
            args = new PositionChangedEventArgs(_position, _duration, _level, levelLeft, levelRight);
        PositionChanged?.Invoke(this, args);
    }

    private void FreeStream()
    {
        // Callers may already hold _lock; C# locks are re-entrant, so the nested lock is fine.
        _timer.Stop();
        lock (_lock)
        {
            _isPlaying = false;
            if (_stream != 0)
            {
                // The engine does not track which bus list holds the source, so it is removed from
                // both.
                if (_bus != null && _sourceName != null)
                {
                    _bus.RemoveSource(_sourceName);
                    _bus.RemoveDirectSource(_sourceName);
                }
                FreeEqHandles();
                Bass.StreamFree(_stream);
                _stream = 0;
            }
        }
    }

    private static void EnsureBassInitialized()
    {
        lock (InitLock)
        {
            if (_initAttempted) return;
            _initAttempted = true;
            try
            {
                // Initialises BASS on the default device with default settings.
                _available = Bass.Init();
                // An already initialised BASS, e.g. from the mixer bus, counts as available.
                if (!_available && Bass.LastError == Errors.Already)
                    _available = true;
                System.IO.File.AppendAllText(LogPath, $"[BassAudioEngine] Bass.Init()={_available} err={Bass.LastError}{Environment.NewLine}");
                if (!_available)
                    System.IO.File.AppendAllText(LogPath, $"[BassAudioEngine] BASS init failed: {Bass.LastError}{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                _available = false;
                System.IO.File.AppendAllText(LogPath, $"[BassAudioEngine] BASS init exception: {ex.Message}{Environment.NewLine}");
            }
        }
    }
}
