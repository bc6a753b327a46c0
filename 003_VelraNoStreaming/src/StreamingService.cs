using VelraNo.Core.Models;

namespace VelraNo.Streaming;

/*
 * Describes the current state of the outgoing stream.
 * Instances of this record are immutable, this means that once created
 * they cannot be modified.
 *
 * Parameters:
 *  - State
 *  - Bitrate
 *  - Codec
 *  - Uptime
 *  - BytesSent
 *  - ErrorMessage
 *  - Listeners
 */
public sealed record StreamingStatus(
    StreamerState State,
    int Bitrate,
    AudioCodec Codec,
    TimeSpan Uptime,
    long BytesSent,
    string? ErrorMessage = null,
    string? Listeners = null);

/*
 * Integrates the capture module with the encoder, which turns the raw PCM
 * into encoded audio (AAC/MP3/Ogg Vorbis), and hands the encoded stream to the
 * streamer, which sends it to the server named in the station's connection details.
 *
 * Dependencies:
 *  1. IAudioCaptureSource produces the raw PCM data.
 *  2. IEncoderSource encapsulates the codec.
 *  3. IStreamer, performing the transmission.
 */
public sealed class StreamingService : IDisposable
{
    private readonly IStreamer _streamer;
    private readonly IEncoderSource _encoder;
    private readonly IAudioCaptureSource _capture;

    private Stream? _pcm;
    private Stream? _encoded;
    private CancellationTokenSource? _cts;

    private CancellationTokenSource? _reconnectCts;
    private CancellationToken _externalToken;
    private Station? _station;
    private bool _running;
    private bool _wasConnected;
    private int _reconnectAttempts;
    private bool _reconnecting;
    private readonly object _reconLock = new();

    /*
     * Gets or sets whether the streaming service should automatically reconnect
     * if the streaming connection drops.
     *
     * Returns:
     *  - true if auto-reconnect is enabled; otherwise false.
     *
     * Modifies private fields:
     *  - None
     *
     * Throws:
     *  - None
     */
    public bool AutoReconnect { get; set; } = true;

    /*
     * Initializes a new instance of the StreamingService, which integrates audio capture,
     * encoding, and streaming relay components.
     *
     * Parameters:
     *  - streamer The streaming transport interface used to send encoded data to the server.
     *  - encoder The encoder that encodes PCM audio.
     *  - capture The audio capture source interface that supplies raw PCM audio.
     *
     * Returns:
     *  - None
     *
     * Modifies private fields:
     *  - _streamer
     *  - _encoder
     *  - _capture
     *
     * Throws:
     *  - None
     */
    public StreamingService(IStreamer streamer, IEncoderSource encoder, IAudioCaptureSource capture)
    {
        _streamer = streamer;
        _encoder = encoder;
        _capture = capture;
        // The handler is attached here and never detached, so streamer status events reach this
        // service for as long as the streamer lives.
        _streamer.StatusChanged += OnStreamerStatus;
    }

    /* Fires on every status transition. */
    public event EventHandler<StreamingStatus>? StatusChanged;

    public StreamingStatus Status => _streamer.Status;
    public int ReconnectAttempts
    {
        get { lock (_reconLock) return _reconnectAttempts; }
    }

    /*
     * Begins the integrated capture + encoding + streaming relay pipeline.
     *
     * Returns:
     *  - A task representing the asynchronous initialization.
     *
     * Modifies private fields:
     *  - _station
     *  - _running
     *  - _wasConnected
     *  - _reconnectAttempts
     *  - _reconnectCts
     *  - _externalToken
     *
     * Throws:
     *  - InvalidOperationException If the station has no streaming connection details.
     */
    public async Task StartAsync(Station station, CancellationToken cancellationToken = default)
    {
        if (station.Connection is null)
            throw new InvalidOperationException("Station has no streaming connection details to broadcast to.");

        _externalToken = cancellationToken;
        _station = station;
        _running = true;
        _wasConnected = false;
        _reconnectAttempts = 0;
        _reconnectCts = new CancellationTokenSource();

        await StartPipelineAsync();
    }

    private async Task StartPipelineAsync()
    {
        // Returns without starting anything when StartAsync has not run, so a reconnect attempt
        // before start is a no-op.
        if (_station?.Connection is null || _reconnectCts is null) return;
        // Linking the caller's token with the reconnect token means either StopAsync or outside
        // cancellation ends the running pipeline. The previous attempt's source is released.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(_externalToken, _reconnectCts.Token);
        var ct = _cts.Token;

        _pcm = _capture.StartPcm(ct);
        // The sample rate passed to the encoder is always 44100 here, whatever the station's
        // connection details hold.
        _encoded = await _encoder.StartAsync(_pcm, _station.Connection.Codec, _station.Connection.Bitrate, 44100, ct);
        await _streamer.StartAsync(_encoded, _station, ct);
    }

    /*
     * Stops the current streaming pipeline and the encoding source.
     *
     * Returns:
     *  - A task representing the asynchronous stop.
     *
     * Modifies private fields:
     *  - _running
     *  - _reconnectCts
     *  - _cts
     *  - _pcm
     *  - _encoded
     *
     * Throws:
     *  - Exceptions during disposal (ignored).
     */
    public async Task StopAsync()
    {
        _running = false;
        try { _reconnectCts?.Cancel(); } catch { }
        await StopPipelineAsync();
    }

    private async Task StopPipelineAsync()
    {
        // Nothing has been started yet, so there is nothing to tear down.
        if (_cts is null) return;
        // Cancelling first stops capture and encoding work before the components are stopped one
        // by one.
        _cts.Cancel();
        // Each step is isolated so a failure in one component does not stop the rest from being
        // released.
        try { await _streamer.StopAsync(); } catch { }
        try { _encoder.Stop(); } catch { }
        try { _capture.Stop(); } catch { }
        try { _encoded?.Dispose(); } catch { }
        try { _pcm?.Dispose(); } catch { }
        _encoded = null;
        _pcm = null;
    }

    /*
     * Handles asynchronous status transitions from the underlying streamer.
     *
     * Parameters:
     *  - sender The streamer publishing the notification.
     *  - status The updated streamer status.
     *
     * Returns:
     *  - None
     *
     * Modifies private fields:
     *  - _wasConnected
     *
     * Throws:
     *  - None
     */
    private void OnStreamerStatus(object? sender, StreamingStatus status)
    {
        // Disconnected only counts as a drop once a connection has been seen, so the Disconnected
        // state before the first connect does not start a reconnect.
        if (status.State == StreamerState.Connected) _wasConnected = true;
        StatusChanged?.Invoke(this, status);

        if (_running && AutoReconnect && _station?.Connection is not null)
        {
            bool dropped = status.State == StreamerState.Error ||
                (status.State == StreamerState.Disconnected && _wasConnected);
            if (dropped)
            {
                // Started without awaiting so the event handler returns at once; the loop reports
                // its own failures through StatusChanged.
                _ = TriggerReconnectAsync();
            }
        }
    }

    /*
     * Triggers the background async reconnect loop which cleans up the old encoder/stream pipelines
     * and establishes a new capture, encoding, and streaming connection pipeline with exponential backoff.
     *
     * Returns:
     *  - A task representing the asynchronous reconnection loop.
     *
     * Modifies private fields:
     *  - _reconnecting
     *  - _reconnectAttempts
     *
     * Throws:
     *  - Exceptions during pipeline reset (caught and reported through StatusChanged).
     */
    private async Task TriggerReconnectAsync()
    {
        if (_station?.Connection is null) return;

        lock (_reconLock)
        {
            // Only one reconnect loop runs at a time; further drops while it runs are ignored.
            if (_reconnecting) return;
            _reconnecting = true;
        }

        var conn = _station.Connection;
        try
        {
            while (_running && AutoReconnect && _reconnectCts is not null && !_reconnectCts.IsCancellationRequested)
            {
                _reconnectAttempts++;
                // Waits double from 3 s and are capped at 30 s: attempt 1 waits 3 s, 2 waits 6 s,
                // 3 waits 12 s, 4 waits 24 s, and 5 onward wait 30 s. The exponent is capped at 10
                // so the product stays within int range.
                int delayMs = Math.Min(30_000, 3000 * (int)Math.Pow(2, Math.Min(_reconnectAttempts - 1, 10)));
                ReportStatus(new StreamingStatus(StreamerState.Reconnecting, conn.Bitrate, conn.Codec,
                    TimeSpan.Zero, 0, $"Relay dropped. Reconnecting (attempt {_reconnectAttempts}) in {delayMs / 1000}s..."));

                try { await Task.Delay(delayMs, _reconnectCts.Token); }
                catch (OperationCanceledException) { return; }

                // Rechecked after the wait because a stop may have happened while waiting.
                if (!_running || _reconnectCts.IsCancellationRequested) break;

                try
                {
                    // Tear down and rebuild the full pipeline: capture -> encoder -> streamer.
                    await StopPipelineAsync();
                    await StartPipelineAsync();
                }
                catch (Exception ex)
                {
                    ReportStatus(new StreamingStatus(StreamerState.Reconnecting, conn.Bitrate, conn.Codec,
                        TimeSpan.Zero, 0, $"Reconnect attempt {_reconnectAttempts} failed: {ex.Message}"));
                }

                // The counter is only reset once the streamer reports Connected; otherwise the
                // loop tries again with a longer wait.
                if (Status.State == StreamerState.Connected)
                {
                    _reconnectAttempts = 0;
                    return;
                }
            }
        }
        finally
        {
            // Cleared in finally so a later drop can start a new loop even if this one threw or
            // returned early.
            lock (_reconLock) _reconnecting = false;
        }
    }

    /*
     * Records status updates and raises the StatusChanged event explicitly.
     */
    private void ReportStatus(StreamingStatus status)
    {
        StatusChanged?.Invoke(this, status);
    }

    /*
     * Publishes new metadata (currently playing song) live to the streaming mount.
     *
     * Parameters:
     *  - song The "Artist - Title" string representing the track currently playing.
     *  - cancellationToken Standard cooperative cancellation token.
     *
     * Returns:
     *  - A task representing the asynchronous metadata update request.
     *
     * Modifies private fields:
     *  - None (delegates to IStreamer)
     */
    public Task UpdateNowPlayingAsync(string song, CancellationToken cancellationToken = default)
        => _streamer.UpdateMetadataAsync(song, cancellationToken);

    /*
     * Frees resources held by the streaming relay system.
     *
     * Returns:
     *  - None
     *
     * Modifies private fields:
     *  - _running
     *  - _reconnectCts
     *  - _cts
     *
     * Throws:
     *  - Exceptions during disposal of the components (ignored).
     */
    public void Dispose()
    {
        _running = false;
        try { _reconnectCts?.Cancel(); } catch { }
        // Cancelling here stops any running pipeline and reconnect wait before the components are
        // disposed.
        try { _cts?.Cancel(); } catch { }
        try { _streamer.Dispose(); } catch { }
        try { _encoder.Dispose(); } catch { }
        try { _capture.Dispose(); } catch { }
        try { _reconnectCts?.Dispose(); } catch { }
    }
}
