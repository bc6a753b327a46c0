using VelraNo.Core.Abstractions;

namespace VelraNo.Audio;

/// <summary>
/// Simulated audio engine for UI development and tests.
/// Implements the IAudioEngine contract and produces tickable position updates
/// so the UI can exercise play/pause/stop/seek behavior without opening audio devices.
/// </summary>
public sealed class SimulatedAudioEngine : IAudioEngine, IDisposable
{
    private readonly System.Timers.Timer _timer;
    private TimeSpan _position;
    private TimeSpan _duration;
    private bool _isPlaying;
    private bool _isMuted;
    private string? _currentFile;
    private double _level;
    private double _volume = 1.0;
    private readonly object _lock = new();

    public SimulatedAudioEngine()
    {
        // Ticks every 250 ms, and each tick advances the position by that same interval.
        _timer = new System.Timers.Timer(250);
        _timer.Elapsed += (_, _) => Tick();
    }

    public string? CurrentFile => _currentFile;
    public TimeSpan Duration => _duration;
    public TimeSpan Position
    {
        // Read without the lock, so a concurrent tick may be partly visible.
        get => _position;
        set
        {
            lock (_lock)
            {
                // Unlike Seek, this setter does not clamp to zero or to the duration.
                _position = value;
            }
            RaisePosition();
        }
    }

    public bool IsPlaying { get { lock (_lock) return _isPlaying; } }

    public double Volume { get => _volume; set => _volume = Math.Clamp(value, 0.0, 1.0); }

    public bool IsMuted { get => _isMuted; set => _isMuted = value; }

    /// <summary>
    /// Accepted and ignored so callers can run against the real contract.
    /// </summary>
    public void SetEq(double bassDb, double midDb, double trebleDb) { }

    public double Level
    {
        get { lock (_lock) return _level; }
    }

    public event EventHandler<PositionChangedEventArgs>? PositionChanged;

    public event EventHandler? PlaybackEnded;

    public Task LoadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _currentFile = filePath;
            _position = TimeSpan.Zero;

            // Simulated duration: fixed length for existing files, shorter otherwise.
            _duration = File.Exists(filePath)
                ? TimeSpan.FromSeconds(180)
                : TimeSpan.FromSeconds(30);
        }

        RaisePosition();
        return Task.CompletedTask;
    }

    public void Play()
    {
        lock (_lock)
        {
            // Without a loaded file nothing plays; a second Play while playing does not restart
            // the timer.
            if (_isPlaying || _currentFile is null) return;
            _isPlaying = true;
        }

        _timer.Start();
    }

    public void Pause()
    {
        lock (_lock)
        {
            _isPlaying = false;
        }

        _timer.Stop();
        RaisePosition();
    }

    public void Stop()
    {
        lock (_lock)
        {
            _isPlaying = false;
            _position = TimeSpan.Zero;
        }

        _timer.Stop();
        RaisePosition();
    }

    public void Seek(TimeSpan position)
    {
        lock (_lock)
        {
            _position = position < TimeSpan.Zero ? TimeSpan.Zero : position;
            if (_position > _duration) _position = _duration;
        }

        RaisePosition();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
        GC.SuppressFinalize(this);
    }

    private void Tick()
    {
        bool ended;

        lock (_lock)
        {
            // A tick that arrives after Pause or Stop changes nothing.
            if (!_isPlaying) return;

            var delta = TimeSpan.FromMilliseconds(_timer.Interval);
            _position = _position.Add(delta);

            ended = _position >= _duration;
            if (ended)
            {
                // Held at the end so listeners never see a position past the duration.
                _position = _duration;
                _isPlaying = false;
            }

            // Simulated level: slight fluctuation based on playback.
            _level = ended
                ? 0
                : 0.3 + Random.Shared.NextDouble() * 0.5;
        }

        RaisePosition();

        // Raised outside the lock, after the final position update, so handlers may call back into
        // the engine.
        if (ended)
        {
            // Stopped only while still ended, so a Play from another thread since then keeps its
            // timer.
            lock (_lock) if (!_isPlaying) _timer.Stop();
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    private void RaisePosition()
    {
        PositionChangedEventArgs args;
        lock (_lock)
        {
            // Handlers run after the lock is released, so a handler that blocks on another thread
            // using this engine does not deadlock.
            args = new PositionChangedEventArgs(
                _position,
                _duration,
                _level,
                0,
                0);
        }
        PositionChanged?.Invoke(this, args);
    }
}
