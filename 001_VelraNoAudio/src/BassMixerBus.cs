/*
 * Mixes named BASS channels into a decoding float mixer whose output a background capture thread
 * pulls. That thread pushes each block to a playing monitor stream for the device, converts it to
 * 16-bit PCM and raises CaptureSample. Channels that play on their own are added as direct sources
 * instead. A DSP tap copies their blocks into per-channel buffers, and the capture loop sums those
 * and forwards them in place of mixer output while any are pending. Cued sources get a second tap
 * that copies blocks to a cue buffer and silences them, and a cue thread feeds that buffer to its
 * own push stream. EnsureStarted must run before anything else works; Dispose stops both threads,
 * removes the taps and frees the streams.
 */
using System.Diagnostics;
using System.IO;
using ManagedBass;
using ManagedBass.Fx;
using ManagedBass.Mix;
using System.Runtime.InteropServices;

namespace VelraNo.Audio;

/// <summary>
/// A BASS mixer bus that outputs to the default device and can capture the mixed output
/// via a callback.
/// </summary>
public sealed class BassMixerBus : IMixerBus
{
    /// <summary>
    /// Format shared by the mixer, both push streams and the pacing arithmetic in both loops.
    /// </summary>
    private const int SampleRateValue = 44100;
    private const int ChannelsValue = 2;
    /// <summary>
    /// Largest block read or pushed per pass: 8192 bytes is about 23 ms of stereo float or about 46
    /// ms of stereo 16-bit audio at 44100 Hz.
    /// </summary>
    private const int ChunkSize = 8192;
    private const BassFlags MixerChanResample = (BassFlags)0x2000000;
    private const BassFlags MixerChanDownMix = (BassFlags)0x4000000;

    /// <summary>
    /// Process-wide initialisation state shared by all bus instances, as in the audio engine.
    /// </summary>
    private static readonly object InitLock = new();
    private static bool _initAttempted;
    private static bool _available;
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "mixerbus.log");
    private static readonly object LogLock = new();

    /// <summary>
    /// Write errors are swallowed so logging never throws into the capture or cue threads or BASS
    /// callbacks.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    private readonly object _lock = new();
    /// <summary>
    /// _channels maps source names to mixer inputs, _sourceVolumes keeps volumes even for sources
    /// not yet added, and the three DSP dictionaries hold tap handles per source name.
    /// </summary>
    private readonly Dictionary<string, int> _channels = new();
    private readonly Dictionary<string, float> _sourceVolumes = new();
    private readonly Dictionary<string, int> _directSources = new();
    private readonly Dictionary<string, int> _directDsp = new();
    private readonly Dictionary<string, int> _cueDsp = new();
    /// <summary>
    /// Zero until EnsureStarted succeeds; IsReady depends on _mixer.
    /// </summary>
    private int _mixer;
    private int _monitor;
    private float _masterVolume = 1f;
    private float _monitorVolume = 1f;
    private float _cueVolume = 1f;
    private int _cueMonitor;
    private Thread? _captureThread;
    private Thread? _cueThread;
    /// <summary>
    /// Read by both loops without a lock; Dispose clears it to end them.
    /// </summary>
    private bool _running;
    private bool _started;

    /// <summary>
    /// Counters that only throttle log output.
    /// </summary>
    private long _dspCallCount;
    private long _captureSampleCount;

    /// <summary>Direct-source data waiting for the capture loop, one buffer per channel.</summary>
    private readonly Dictionary<int, List<byte>> _dspBuffers = new();
    private readonly object _dspLock = new();
    private readonly List<byte> _cueBuffer = new();
    private readonly object _cueLock = new();

    public bool IsReady
    {
        // False before start, after a failed start and after Dispose.
        get { lock (_lock) return _available && _mixer != 0; }
    }

    public int SampleRate => SampleRateValue;
    public int Channels => ChannelsValue;

    public bool MasterMuted { get; set; }

    /// <summary>Fires with captured PCM chunks (interleaved).</summary>
    public event Action<byte[]>? CaptureSample;

    public void EnsureStarted()
    {
        lock (_lock)
        {
            // A failed start leaves _started false, but the remembered _available of false makes
            // later calls return early.
            if (_started) return;
            EnsureBassInitialized();
            Log($"BASS available={_available}");
            if (!_available) return;

            // MixerNonStop keeps the mixer producing when it has no inputs, and Float gives the
            // 32-bit samples that FloatToS16 expects.
            const BassFlags flags = BassFlags.MixerNonStop | BassFlags.Float;
            // Create mixer as a decoding stream so it never touches the device.
            _mixer = BassMix.CreateMixerStream(SampleRateValue, ChannelsValue, flags | BassFlags.Decode);
            Log($"mixer=0x{_mixer:X8} err={Bass.LastError}");
            if (_mixer != 0)
            {
                Log($"mixer initial active={Bass.ChannelIsActive(_mixer)}");
            }
            if (_mixer == 0)
            {
                _available = false;
                return;
            }

            // Monitor stream: push-stream that we feed from the capture thread.
            _monitor = Bass.CreateStream(SampleRateValue, ChannelsValue, BassFlags.Float, StreamProcedureType.Push);
            Log($"monitor=0x{_monitor:X8} err={Bass.LastError}");
            if (_monitor == 0)
            {
                Bass.StreamFree(_mixer);
                _mixer = 0;
                _available = false;
                return;
            }

            // A 16-bit stream, matching the 2-byte sample size CueLoop paces by; if it fails, no
            // cue thread starts and cue taps pass audio through.
            _cueMonitor = Bass.CreateStream(SampleRateValue, ChannelsValue, BassFlags.Default, StreamProcedureType.Push);
            Log($"cueMonitor=0x{_cueMonitor:X8} err={Bass.LastError}");

            ApplyMasterVolume();
            ApplyMonitorVolume();
            ApplyCueVolume();
            // Installed on the mixer once volumes are set; Dispose detaches it.
            DspBridge.Processor.Install(_mixer);

            // Play the monitor so BASS drains it to the device.
            var playMon = Bass.ChannelPlay(_monitor);
            Log($"play monitor={playMon} err={Bass.LastError}");
            if (_cueMonitor != 0)
            {
                var playCue = Bass.ChannelPlay(_cueMonitor);
                Log($"play cueMonitor={playCue} err={Bass.LastError}");
            }

            // Set before the threads start so their loops do not exit at once.
            _running = true;
            _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "MixerBusCapture" };
            _captureThread.Start();
            if (_cueMonitor != 0)
            {
                _cueThread = new Thread(CueLoop) { IsBackground = true, Name = "MixerBusCue" };
                _cueThread.Start();
            }
            _started = true;
        }
    }

    public bool AddSource(string sourceName, int channelHandle)
    {
        EnsureStarted();
        // The false result is what sends the audio engine to its direct-source fallback.
        if (!IsReady || channelHandle == 0)
        {
            Log($"AddSource skipped: ready={IsReady} handle={channelHandle}");
            return false;
        }

        lock (_lock)
        {
            // Attached with the flags named for resampling and downmixing, so inputs can differ
            // from the mixer's 44100 Hz stereo format.
            var ok = BassMix.MixerAddChannel(_mixer, channelHandle, MixerChanResample | MixerChanDownMix);
            var err = Bass.LastError;
            // Channel info is read only for the log line.
            Bass.ChannelGetInfo(channelHandle, out var info);
            Log($"AddSource({sourceName}, 0x{channelHandle:X8}) ok={ok} err={err} chans={info.Channels} freq={info.Frequency} flags=0x{(int)info.Flags:X8}");
            if (!ok)
                return false;
            _channels[sourceName] = channelHandle;
            // A volume set before the source existed is applied now, e.g. SetSourceVolume("deck",
            // 0.5) then AddSource("deck", h) starts h at 0.5.
            if (_sourceVolumes.TryGetValue(sourceName, out var vol))
                Bass.ChannelSetAttribute(channelHandle, ChannelAttribute.Volume, vol);
        }
        return true;
    }

    public void RemoveSource(string sourceName)
    {
        lock (_lock)
        {
            // Only mixer inputs are handled here; direct sources are left to RemoveDirectSource.
            if (_channels.TryGetValue(sourceName, out var ch) && ch != 0)
            {
                try { BassMix.MixerRemoveChannel(ch); } catch { }
                // A removed source leaves cue too.
                if (_cueDsp.Remove(sourceName, out var cueDsp)) try { Bass.ChannelRemoveDSP(ch, cueDsp); } catch { }
            }
            // Removing an unknown name is a no-op.
            _channels.Remove(sourceName);
        }
    }

    public void AddDirectSource(string sourceName, int channelHandle)
    {
        // A zero handle is ignored and nothing is registered.
        if (channelHandle == 0) return;
        lock (_lock)
        {
            _directSources[sourceName] = channelHandle;
            // Direct sources are tapped with a DSP whose data the capture loop mixes and forwards
            // ahead of the mixer output. Its priority is below the default so it runs after a cue
            // tap set later, and a cued source stays out of the mix.
            _directDsp[sourceName] = Bass.ChannelSetDSP(channelHandle, DspCapture, IntPtr.Zero, -1);
        }
    }

    public void RemoveDirectSource(string sourceName)
    {
        lock (_lock)
        {
            // Unknown names return without touching any tap.
            if (!_directSources.Remove(sourceName, out var ch)) return;
            // The taps come off with the source, so it feeds neither capture nor cue any more.
            if (_directDsp.Remove(sourceName, out var dsp)) Bass.ChannelRemoveDSP(ch, dsp);
            // A cue tap is left in place while a mixer input of the same name still holds it,
            // since ChannelOf prefers that input.
            if (!_channels.ContainsKey(sourceName) && _cueDsp.Remove(sourceName, out var cueDsp)) Bass.ChannelRemoveDSP(ch, cueDsp);
            // The channel's pending capture data is dropped, so it is not mixed into a later
            // block.
            lock (_dspLock) _dspBuffers.Remove(ch);
        }
    }

    /// <summary>
    /// Called by BASS for each processed block of a direct source; it copies the block into that
    /// channel's pending buffer and leaves the audio itself unchanged.
    /// </summary>
    private void DspCapture(int handle, int channel, IntPtr buffer, int length, IntPtr user)
    {
        if (length <= 0 || buffer == IntPtr.Zero) return;
        var chunk = new byte[length];
        Marshal.Copy(buffer, chunk, 0, length);
        lock (_dspLock)
        {
            if (!_dspBuffers.TryGetValue(channel, out var pending))
                _dspBuffers[channel] = pending = new List<byte>();
            pending.AddRange(chunk);
        }
        _dspCallCount++;
        if (_dspCallCount % 200 == 0)
            Log($"DspCapture handle=0x{handle:X8} len={length}");
    }

    private void DspCueCapture(int handle, int channel, IntPtr buffer, int length, IntPtr user)
    {
        // Without a cue monitor the block is returned untouched, so the source stays audible in
        // the mix.
        if (length <= 0 || buffer == IntPtr.Zero || _cueMonitor == 0) return;
        var chunk = new byte[length];
        Marshal.Copy(buffer, chunk, 0, length);
        lock (_cueLock)
            _cueBuffer.AddRange(chunk);
        // A cued source is only heard on cue, so the block that goes on into the mix is silenced;
        // the copy, already added to the cue buffer, is cleared and reused for that.
        Array.Clear(chunk);
        Marshal.Copy(chunk, 0, buffer, length);
    }

    private void ApplyCueVolume()
    {
        lock (_lock)
        {
            if (_cueMonitor != 0)
                Bass.ChannelSetAttribute(_cueMonitor, ChannelAttribute.Volume, _cueVolume);
        }
    }

    /// <summary>
    /// Drains the cue buffer in blocks of up to ChunkSize and paces pushes by the audio time sent,
    /// sleeping up to 50 ms when ahead of the clock.
    /// </summary>
    private void CueLoop()
    {
        var sw = Stopwatch.StartNew();
        long sentMs = 0;
        while (_running)
        {
            byte[]? chunk = null;
            int chunkLen = 0;
            lock (_cueLock)
            {
                if (_cueBuffer.Count > 0)
                {
                    chunkLen = Math.Min(_cueBuffer.Count, ChunkSize);
                    chunk = new byte[chunkLen];
                    _cueBuffer.CopyTo(0, chunk, 0, chunkLen);
                    _cueBuffer.RemoveRange(0, chunkLen);
                }
            }
            if (chunk != null && chunkLen > 0)
            {
                try { Bass.StreamPutData(_cueMonitor, chunk, chunkLen); } catch { }
                // Each block adds its duration as 16-bit stereo, truncated to whole milliseconds,
                // e.g. 8192 bytes gives 46 ms.
                sentMs += (long)(chunkLen / (double)(SampleRateValue * ChannelsValue * sizeof(short)) * 1000.0);
                var waitMs = sentMs - sw.ElapsedMilliseconds;
                if (waitMs > 0)
                    Thread.Sleep((int)Math.Min(waitMs, 50));
            }
            else
            {
                // Idle wait while the cue buffer is empty.
                Thread.Sleep(5);
            }
        }
    }

    public void SetSourceCue(string sourceName, bool cue)
    {
        // A null name is ignored rather than passed to dictionary lookups.
        if (sourceName == null) return;
        lock (_lock)
        {
            // A name that is neither a mixer input nor a direct source resolves to 0 and is
            // ignored.
            var ch = ChannelOf(sourceName);
            if (ch == 0) return;
            if (cue)
            {
                // Cueing an already cued source is a no-op, so each source carries at most one cue
                // tap.
                if (_cueDsp.ContainsKey(sourceName)) return;
                var dsp = Bass.ChannelSetDSP(ch, DspCueCapture);
                _cueDsp[sourceName] = dsp;
            }
            else
            {
                // Uncueing a source that is not cued does nothing.
                if (_cueDsp.TryGetValue(sourceName, out var dsp))
                {
                    try { Bass.ChannelRemoveDSP(ch, dsp); } catch { }
                    _cueDsp.Remove(sourceName);
                }
            }
        }
    }

    /// <summary>
    /// Mixed channels take priority over a direct source with the same name; 0 when neither holds
    /// it.
    /// </summary>
    private int ChannelOf(string sourceName) =>
        _channels.TryGetValue(sourceName, out var mixedCh) ? mixedCh : _directSources.GetValueOrDefault(sourceName);

    public bool IsSourceCue(string sourceName)
    {
        // False for null names and for sources without a cue tap.
        lock (_lock) return sourceName != null && _cueDsp.ContainsKey(sourceName);
    }

    public void SetCueVolume(float volume)
    {
        // Clamped to 0 to 1; the lock is taken inside ApplyCueVolume.
        _cueVolume = Math.Clamp(volume, 0f, 1f);
        ApplyCueVolume();
    }

    public float GetCueVolume()
    {
        lock (_lock) return _cueVolume;
    }

    public void SetSourceVolume(string sourceName, float volume)
    {
        var clamped = Math.Clamp(volume, 0f, 1f);
        lock (_lock)
        {
            // Stored even when no mixer input has this name, so AddSource can apply it later;
            // direct sources are not in _channels and only get the stored value.
            _sourceVolumes[sourceName] = clamped;
            if (_channels.TryGetValue(sourceName, out var ch) && ch != 0)
                Bass.ChannelSetAttribute(ch, ChannelAttribute.Volume, clamped);
        }
    }

    public float GetSourceVolume(string sourceName)
    {
        // Unknown sources report the default of 1.
        lock (_lock) return _sourceVolumes.TryGetValue(sourceName, out var v) ? v : 1f;
    }

    public void SetMasterVolume(float volume)
    {
        _masterVolume = Math.Clamp(volume, 0f, 1f);
        ApplyMasterVolume();
    }

    public void SetMonitorVolume(float volume)
    {
        _monitorVolume = Math.Clamp(volume, 0f, 1f);
        ApplyMonitorVolume();
    }

    private void ApplyMasterVolume()
    {
        lock (_lock)
        {
            if (_mixer == 0) return;
            Bass.ChannelSetAttribute(_mixer, ChannelAttribute.Volume, _masterVolume);
        }
    }

    private void ApplyMonitorVolume()
    {
        lock (_lock)
        {
            if (_monitor == 0) return;
            Bass.ChannelSetAttribute(_monitor, ChannelAttribute.Volume, _monitorVolume);
        }
    }

    /// <summary>
    /// Each pass forwards pending direct-source data if there is any; only otherwise does it read
    /// the mixer. Both paths pace themselves against a stopwatch by the audio time sent.
    /// </summary>
    private void CaptureLoop()
    {
        var sw = Stopwatch.StartNew();
        long sentMs = 0;
        var buffer = new byte[ChunkSize];
        var badCount = 0;

        while (_running)
        {
            byte[]? dspChunk = null;
            var dspLen = 0;
            lock (_dspLock)
            {
                // The direct sources with data waiting are summed as 16-bit samples, clipped, over
                // the length that all of them have.
                var pending = _dspBuffers.Values.Where(b => b.Count > 0).ToList();
                if (pending.Count > 0)
                {
                    // Only the length every pending buffer holds is mixed, capped at ChunkSize,
                    // e.g. buffers of 3000 and 5000 bytes mix 3000 and leave 2000 in the second.
                    dspLen = Math.Min(pending.Min(b => b.Count), ChunkSize);
                    dspChunk = new byte[dspLen];
                    var mix = MemoryMarshal.Cast<byte, short>(dspChunk.AsSpan());
                    foreach (var b in pending)
                    {
                        var src = MemoryMarshal.Cast<byte, short>(CollectionsMarshal.AsSpan(b)[..dspLen]);
                        for (var i = 0; i < mix.Length; i++)
                            mix[i] = (short)Math.Clamp(mix[i] + src[i], short.MinValue, short.MaxValue);
                        b.RemoveRange(0, dspLen);
                    }
                }
            }
            if (dspChunk != null && dspLen > 0)
            {
                _captureSampleCount++;
                if (_captureSampleCount % 100 == 0)
                    Log($"CaptureSample fired len={dspLen} count={_captureSampleCount}");
                CaptureSample?.Invoke(dspChunk);
                // Direct data is paced as 16-bit stereo, unlike the float mixer data below.
                sentMs += (long)(dspLen / (double)(SampleRateValue * ChannelsValue * sizeof(short)) * 1000.0);
                var waitMs = sentMs - sw.ElapsedMilliseconds;
                if (waitMs > 0)
                    Thread.Sleep((int)Math.Min(waitMs, 50));
                // Skipping the mixer read means mixer output is not taken during passes that
                // forwarded direct data.
                continue;
            }

            if (_mixer == 0)
            {
                Thread.Sleep(20);
                continue;
            }
            // Pulls up to ChunkSize bytes of float audio from the decoding mixer; a negative
            // result is an error.
            var got = Bass.ChannelGetData(_mixer, buffer, buffer.Length);
            if (got < 0)
            {
                badCount++;
                // Logs once at the fifth consecutive failure; a successful read resets the count.
                if (badCount == 5) Log($"GetData err={Bass.LastError} active={Bass.ChannelIsActive(_mixer)}");
                Thread.Sleep(5);
                continue;
            }
            if (got == 0)
            {
                Thread.Sleep(5);
                continue;
            }
            badCount = 0;

            // Feeds the device monitor; push errors are swallowed so capture continues.
            try { Bass.StreamPutData(_monitor, buffer, got); } catch { }

            var i16 = FloatToS16(buffer, got);
            CaptureSample?.Invoke(i16);
            // Float stereo pacing: 8192 bytes is 23 ms after truncation.
            sentMs += (long)(got / (double)(SampleRateValue * ChannelsValue * sizeof(float)) * 1000.0);

            var waitMs2 = sentMs - sw.ElapsedMilliseconds;
            if (waitMs2 > 0)
                Thread.Sleep((int)Math.Min(waitMs2, 50));
        }
    }

    /// <summary>
    /// Clamps each float to -1..1, scales it by 32767 and writes little-endian 16-bit values, e.g.
    /// 0.5 becomes 16383 (bytes 0xFF, 0x3F) and 1.5 becomes 32767; trailing bytes short of a whole
    /// float are dropped.
    /// </summary>
    private static byte[] FloatToS16(byte[] floatBytes, int byteCount)
    {
        var floatCount = byteCount / sizeof(float);
        var result = new byte[floatCount * sizeof(short)];
        for (var i = 0; i < floatCount; i++)
        {
            var v = BitConverter.ToSingle(floatBytes, i * sizeof(float));
            if (v > 1f) v = 1f;
            else if (v < -1f) v = -1f;
            var s = (short)(v * 32767f);
            result[i * 2] = (byte)(s & 0xFF);
            result[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        return result;
    }

    public void Dispose()
    {
        // Each thread gets up to 500 ms to finish its current pass before teardown goes on.
        _running = false;
        try { _captureThread?.Join(TimeSpan.FromMilliseconds(500)); } catch { }
        try { _cueThread?.Join(TimeSpan.FromMilliseconds(500)); } catch { }
        lock (_lock)
        {
            // Taps come off and mixer inputs are detached before any stream is freed.
            DspBridge.Processor.Detach();
            // The cue and direct-source taps come off the channels, which outlive the bus.
            foreach (var (name, dsp) in _cueDsp)
                try { Bass.ChannelRemoveDSP(ChannelOf(name), dsp); } catch { }
            foreach (var (name, dsp) in _directDsp)
                try { Bass.ChannelRemoveDSP(_directSources[name], dsp); } catch { }
            foreach (var ch in _channels.Values)
            {
                try { BassMix.MixerRemoveChannel(ch); } catch { }
            }
            _channels.Clear();
            _cueDsp.Clear();
            // The monitor, cue monitor and mixer are freed last and their handles zeroed, which
            // makes IsReady false.
            if (_monitor != 0) { try { Bass.StreamFree(_monitor); } catch { } _monitor = 0; }
            if (_cueMonitor != 0) { try { Bass.StreamFree(_cueMonitor); } catch { } _cueMonitor = 0; }
            if (_mixer != 0) { try { Bass.StreamFree(_mixer); } catch { } _mixer = 0; }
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
                // Initialises the default device at 44100 Hz; an already initialised BASS counts
                // as available, so either this class or the audio engine may initialise first.
                _available = Bass.Init(-1, SampleRateValue);
                if (!_available && Bass.LastError == Errors.Already)
                    _available = true;
                if (!_available)
                    Log($"BASS init failed: {Bass.LastError}");
            }
            catch (Exception ex)
            {
                _available = false;
                Log($"BASS init exception: {ex.Message}");
            }
        }
    }
}
